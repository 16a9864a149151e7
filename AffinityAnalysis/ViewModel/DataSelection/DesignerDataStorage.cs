/*
 * Supplies a fixed sample data storage for designer previews: it reports an in-progress
 * determinate load at 30 percent and holds two generated fake experiments. Its loading properties
 * are set only in the constructor and have private setters, so the values stay fixed. A static
 * counter gives each generated storage a distinct file name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public class DesignerDataStorage : IDataStorageViewModel
    {
        /// <summary>
        /// Shared across all instances and incremented on each GenerateFakeDataStorage call, so
        /// names run _0.ntc, _1.ntc and so on.
        /// </summary>
        private static int _fileIndex = 0;

        #region public methods
        private DesignerDataStorage(string name)
        {
            Name = name;
            Experiments = new BrinoZo.RangeObservableCollection<IExperimentViewModel>();
            IsLoading = true;
            IsIndeterminate = false;

            ProgressValue = 30;
        }


        #endregion
        
        #region IDataToSelectFromViewModel implementation

        public string Name { get; private set; }

        public BrinoZo.RangeObservableCollection<IExperimentViewModel> Experiments { get; private set; }

        #endregion

        #region async model loading & data binding

        public bool IsLoading { get; private set; }

        protected virtual void OnIsLoadingChanged()
        {
            EventHandler handler = IsLoadingChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        public event EventHandler IsLoadingChanged;

        public bool IsIndeterminate { get; private set; }

        public event EventHandler IsIndeterminateChanged;

        protected virtual void OnIsIndeterminateChanged()
        {
            EventHandler handler = IsIndeterminateChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public int ProgressValue { get; private set; }

        public event EventHandler ProgressValueChanged;

        protected virtual void OnProgressValueChanged()
        {
            EventHandler handler = ProgressValueChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        public static IDataStorageViewModel GenerateFakeDataStorage()
        {
            var experiment1 = DesignerExperiment.GenerateFakeExperiment();
            var experiment2 = DesignerExperiment.GenerateFakeExperiment();

            // The counter is read before the increment, so the first call yields a name ending in
            // _0.ntc. The collection initializer on Experiments calls its Add with the whole list,
            // adding both experiments to the collection created in the constructor.
            return new DesignerDataStorage("SimulatedRawDataImportFromNTP_" + _fileIndex++ + ".ntc")
            {
                Experiments =
                {
                    new List<IExperimentViewModel>
                    {
                        experiment1, 
                        experiment2
                    }
                }
            };
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Yields once and then completes.
        /// </summary>
        public async Task FinishAsync()
        {
            await Task.Yield();
        }
    }
}
