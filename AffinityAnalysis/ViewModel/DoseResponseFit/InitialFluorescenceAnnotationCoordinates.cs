using System.Linq;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    /// <summary>
    /// A line with all-zero values or any NaN is treated as absent. NaN appears when the evaluator
    /// fails.
    /// </summary>
    public class InitialFluorescenceAnnotationCoordinates
    {
        public bool HasValidData
        {
            get
            {
                double[] values = { StartX, StartY, EndX, EndY };
                return
                    !values.All(parameter => parameter == 0) && // default-constructed values are 0, we don't want to see this
                    values.All(parameter => !double.IsNaN(parameter)); // we don't want to see NaN (i.e. when the evaluator fails)
            }
        }

        public readonly double StartX;

        public readonly double StartY;

        public readonly double EndX;

        public readonly double EndY;

        public InitialFluorescenceAnnotationCoordinates()
        {
        }

        public InitialFluorescenceAnnotationCoordinates(double startX, double startY, double endX, double endY)
        {
            StartX = startX;
            StartY = startY;
            EndX = endX;
            EndY = endY;
        }
    }
}
