// Stand-in for DynamicDataDisplay (not served here): a data source keeping the points added to it; updates can be suspended.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    public class ObservableDataSource<T>
    {
        private bool suspended;

        public ObservableDataSource()
        {
            Collection.CollectionChanged += (s, e) => { if (!suspended) DataChanged?.Invoke(this, EventArgs.Empty); };
        }

        public ObservableCollection<T> Collection { get; } = new ObservableCollection<T>();

        public event EventHandler DataChanged;

        public void SuspendUpdate() { suspended = true; }

        public void ResumeUpdate()
        {
            suspended = false;
            DataChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
