/*
 * Holds two collections of doubles, x values and first-derivative fluorescences, held side by
 * side.
 */
using System.Collections.Generic;

namespace PririVik.SignalProcessing.Convolution {

    public class FirstDerivativeOfFluorescenceOverXTrace {
        /// <summary>
        /// Readonly only blocks reassigning the field: callers can still add or remove items
        /// through the getters.
        /// </summary>
        private readonly ICollection<double> _xValues;
        private readonly ICollection<double> _firstDerivativeOfFluorescences;

        public ICollection<double> XValues {
            get { return _xValues; }
        }
        public ICollection<double> FirstDerivativeOfFluorescences {
            get { return _firstDerivativeOfFluorescences; }
        }

        public FirstDerivativeOfFluorescenceOverXTrace() {
            _xValues = new List<double>();
            _firstDerivativeOfFluorescences = new List<double>();
        }

        /// <summary>
        /// Stores the caller's references without copying or null checks, so the caller's later
        /// edits show through.
        /// </summary>
        public FirstDerivativeOfFluorescenceOverXTrace(ICollection<double> xValues, ICollection<double> firstDerivativeOfFluorescences) {
            _xValues = xValues;
            _firstDerivativeOfFluorescences = firstDerivativeOfFluorescences;
        }
    }
}
