/*
 * Holds where a run came from: its experiment's name, its data storage's name and an experiment
 * number that may be null, all fixed at construction.
 */
using AffinityAnalysis.ViewModel.ProjectTree;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public class RunSourceDescription
    {
        public RunSourceDescription(string experimentName, string dataStorageName, int? experimentNumber)
        {
            DataStorageName = dataStorageName;
            ExperimentNumber = experimentNumber;
            ExperimentName = experimentName;
        }

        public string ExperimentName { get; private set; }
        public string DataStorageName { get; private set; }
        public int? ExperimentNumber { get; private set; }
    }
}
