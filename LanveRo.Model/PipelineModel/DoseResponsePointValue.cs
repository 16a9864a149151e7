using PririVik.Renletia.DataModel;

namespace LanveRo.Model.PipelineModel
{
    /// <summary>
    /// One point of the dose-response curve, tied to the model it was measured on.
    /// </summary>
    public struct DoseResponsePointValue
    {
        public readonly double Dose;
        public readonly double Response;
        public readonly ItemIncludanceInAnalysisState Includance;
        public readonly MSTModel MstModel;
        /// <summary>
        /// Stands in for a zero dose on log axes, since log(0) is undefined.
        /// </summary>
        public const double SmallestConcentration = 1e-20;

        public DoseResponsePointValue(double dose, double response, 
            ItemIncludanceInAnalysisState includance, MSTModel mstModel)
        {
            Dose = dose;
            Response = response;
            Includance = includance;
            MstModel = mstModel;
        }

        /// <summary>
        /// Returns its regular Dose value unless Dose is zero in which case SmallestConcentration is returned.
        /// This prevents the graph from breaking due to log scale
        /// </summary>
        public double NonZeroDose
        {
            // Negative doses pass through unchanged, so only an exact zero is replaced.
            get { return (Dose != 0) ? Dose : SmallestConcentration; }
        }
    }

}
