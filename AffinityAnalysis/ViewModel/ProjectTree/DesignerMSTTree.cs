/*
 * Design-time sample data for an MST tree node: the constructor fills fixed values, and Name is
 * derived from the three-way IncludedInAnalysisBoolean. Model is never assigned here, so it stays
 * null.
 */
using LanveRo.Model;

namespace AffinityAnalysis.ViewModel.ProjectTree
{
    public class DesignerMSTTree : IMSTTreeViewModel
    {
        public DesignerMSTTree()
        {
            Value = 3;
            TemperatureMeasured = 25.2;
            TemperatureSetpoint = 25.0;
            IncludedInAnalysisBoolean = true;
        }
        public bool? IncludedInAnalysisBoolean { get; set; }

        public string Name
        {
            get
            {
                // Null is tested first, then true, then false; the constructor's true yields
                // "Super MST".
                if (IncludedInAnalysisBoolean == null)
                    return "MST Invisible ninja";
                if ((bool)IncludedInAnalysisBoolean)
                    return "Super MST";
                return "MST Outlier";
            }
        }
        public double Value { get; private set; }
        public double TemperatureMeasured { get; private set; }
        public double TemperatureSetpoint { get; private set; }
        public MSTModel Model { get; private set; }
    }
}
