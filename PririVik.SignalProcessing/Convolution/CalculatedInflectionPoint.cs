/*
 * Holds a temperature with its absolute priority, both fixed at construction, plus a relative
 * priority that any caller can assign later.
 */
namespace PririVik.SignalProcessing.Convolution {

    public class CalculatedInflectionPoint {
        public CalculatedInflectionPoint(double temperature, double absolutePriority){
            Temperature = temperature;
            AbsolutePriority = absolutePriority;
        }
        public double Temperature { get; private set; }
        /// <summary>
        /// The constructor leaves this unset, so it reads 0 until assigned.
        /// </summary>
        public double RelativePriority { get; set; }
        public double AbsolutePriority { get; private set; }
    }
}
