/*
 * Wraps a data storage provider for the data selection view. LoadAsync asks the provider for a
 * model, turns each of its experiments into an ExperimentViewModel tagged with the storage name,
 * and records failures as error alerts. Loading state, progress mode, progress percentage and
 * failure are exposed as properties that raise their own change events only when the value
 * actually changes. The provider's progress events switch the display to a determinate percentage,
 * while every change of IsLoading resets it to indeterminate at zero.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics;
using LanveRo.Model;
using BrinoZo;
using LanbeLix.Alerts;
using Ntp2Renletia;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public class DataStorageViewModel : IDataStorageViewModel
    {
        private readonly IDataStorageProvider _dataStorageProvider;
        private DataStorageModel _model;

        private bool _isLoading;
        private bool _isIndeterminate;
        private int _ProgressValue;
        private bool _hasFailedLoading;

        /// <summary>
        /// Resolved from the global factory when the instance is created, so the factory must be
        /// set up before any DataStorageViewModel is constructed.
        /// </summary>
        private readonly ErrorManager _errorManager = GlobalFactory.Instance.Resolve<ErrorManager>();

        #region constructor

        /// <summary>
        /// Subscribing here means the provider holds a reference to this view model through the
        /// handler for as long as the subscription exists.
        /// </summary>
        public DataStorageViewModel(IDataStorageProvider dataStorageProvider, string dataStorageName)
        {
            Trace.Assert(dataStorageProvider != null);

            _dataStorageProvider = dataStorageProvider;
            dataStorageProvider.ProgressChanged += DataStorageProviderOnProgressChanged;


            Experiments = new RangeObservableCollection<IExperimentViewModel>();
            Name = dataStorageName;

            // Starts indeterminate, matching the state the IsLoading setter produces, so a view
            // shows an indeterminate bar until the first progress report.
            _isIndeterminate = true;
        }
        #endregion

        #region implement IDataToSelectFromViewModel interface

        public string Name { get; private set; }

        public RangeObservableCollection<IExperimentViewModel> Experiments { get; private set; }

        #endregion


        #region async model loading & data binding

        /// <summary>
        /// async void, so callers cannot await completion and learn the outcome through
        /// IsLoadingChanged and HasFailedLoadingChanged. The two catch blocks together take every
        /// exception, so IsLoading returns to false whether loading succeeds or fails. A null model
        /// leaves Experiments untouched and raises no alert.
        /// </summary>
        public async void LoadAsync()
        {
            IsLoading = true;
            try
            {
                _model = await _dataStorageProvider.LoadDataStorageModelAsync();
                if (_model != null)
                {
                    UpdateFromModel();
                }
            }
            catch (Ntp2RenletiaException)
            {
                // This exception type gets a fixed message about an invalid project. Any other
                // exception falls to the general catch below, whose message includes the
                // exception's type name and message.
                HasFailedLoading = true;
                _errorManager.Alerts.Add(new AlertElement()
                {
                    AlertType = AlertType.Error,
                    Name = "Failed to load file",
                    Description = String.Format("The file '{0}' is not a valid NTControl project.", Name)
                });
            }
            catch (Exception e)
            {
                HasFailedLoading = true;
                _errorManager.Alerts.Add(new AlertElement()
                {
                    AlertType = AlertType.Error,
                    Name = "Failed to load file",
                    Description = String.Format("The file '{0}' could not be loaded\n{1}:{2}", Name, e.GetType().Name, e.Message)
                });
            }
            IsLoading = false;
        }

        public event EventHandler IsLoadingChanged;

        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            // Each real change, at the start or end of loading, also resets progress to
            // indeterminate at zero, so a finished load does not keep showing the last percentage.
            private set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnIsLoadingChanged();

                    IsIndeterminate = true;
                    ProgressValue = 0;
                }
            }
        }

        protected virtual void OnIsLoadingChanged()
        {
            var handler = IsLoadingChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler IsIndeterminateChanged;

        public bool IsIndeterminate
        {
            get
            {
                return _isIndeterminate;
            }
            set
            {
                if (_isIndeterminate != value)
                {
                    _isIndeterminate = value;
                    OnIsIndeterminateChanged();
                }
            }
        }

        protected virtual void OnIsIndeterminateChanged()
        {
            var handler = IsIndeterminateChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler ProgressValueChanged;

        public int ProgressValue
        {
            get
            {
                return _ProgressValue;
            }
            set
            {
                if (_ProgressValue != value)
                {
                    _ProgressValue = value;
                    OnProgressValueChanged();
                }
            }
        }

        protected virtual void OnProgressValueChanged()
        {
            var handler = ProgressValueChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public bool HasFailedLoading
        {
            get
            {
                return _hasFailedLoading;
            }
            // Only the catch blocks in LoadAsync assign it, and always to true.
            private set
            {
                if (_hasFailedLoading != value)
                {
                    _hasFailedLoading = value;
                    OnHasFailedLoadingChanged();
                }
            }
        }

        public event EventHandler HasFailedLoadingChanged;

        protected virtual void OnHasFailedLoadingChanged()
        {
            var handler = HasFailedLoadingChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion


        /// <summary>
        /// Replaces the whole experiment list rather than merging, so reloading discards earlier
        /// view models. The projection runs during Add, creating one ExperimentViewModel per model
        /// experiment, each carrying this storage's Name.
        /// </summary>
        private void UpdateFromModel()
        {
            Experiments.Clear();
            Experiments.Add(_model.Experiments
                .Select(experiment => new ExperimentViewModel(experiment, Name)
                ));
        }

        #region OnEvent handling

        /// <summary>
        /// Example: a report of 40 percent sets IsIndeterminate to false and ProgressValue to 40,
        /// and each setter raises its event only if its value changes.
        /// </summary>
        private void DataStorageProviderOnProgressChanged(object sender, ProgressChangedEventArgs progressChangedEventArgs)
        {
            IsIndeterminate = false;
            ProgressValue = progressChangedEventArgs.ProgressPercentage;
        }

        #endregion
    }
}
