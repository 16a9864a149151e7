using PririVik.Renletia.DataModel;

namespace MO.Control.Entities
{
    /// <summary>
    /// Experiment record the instrument control software stores beside the traces, pointing at the
    /// experiment's topmost action. No table of such records is mapped in this repository, so a
    /// query for them finds none and runs get their default names.
    /// </summary>
    public abstract class ExperimentBaseEntity : RenletiaBase
    {
        public bool IsDeleted { get; set; }
        public string Name { get; set; }
        public string ExperimentType { get; set; }
        public int IndexOnParentProject { get; set; }
    }

    /// <summary>
    /// Experiment run in expert mode: its runs are named after the topmost action's annotation.
    /// </summary>
    public abstract class ExpertModeEntity : ExperimentBaseEntity
    {
    }
}

namespace MO.Control.Models.Experiment
{
    public static class ExperimentTypeNameHelper
    {
        /// <summary>
        /// The stored experiment type name as shown in the experiment info.
        /// </summary>
        public static string ExperimentTypeToString(string experimentType)
        {
            return experimentType;
        }
    }
}
