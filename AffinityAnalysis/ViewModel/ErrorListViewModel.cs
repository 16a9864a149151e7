namespace AffinityAnalysis.ViewModel
{
    using BrinoZo;
    using LanbeLix.Alerts;
    using System;
    using System.Linq;

    /// <summary>
    /// VM for displaying <see cref="AlertElement"/>s.
    /// </summary>
    public class ErrorListViewModel : ObservableObject
    {
        #region F I E L D S

        private readonly ErrorManager _ErrorManager;

        private readonly NotifyCollectionChangedHelper<AlertElement> _AlertsHelper;

        private bool _IsExpanded;

        #endregion
        
        #region C O N S T R U C T O R

        /// <summary>
        /// Initializes a new instance of the ErrorListViewModel class.
        /// </summary>
        /// <param name="errorManager">
        /// The source of the <see cref="AlertElement" />s that we are displaying.
        /// </param>
        public ErrorListViewModel(ErrorManager errorManager)
        {
            _ErrorManager = errorManager;
            // The source list is reversed so the newest alert sits at index 0, matching the insert
            // at the front in AlertAdded.
            Alerts = new RangeObservableCollection<AlertElement>(errorManager.Alerts.Reverse());
            // Keeps Alerts in step with the error manager. The helper is kept in a field but never
            // disposed, so the subscription lasts as long as the error manager's collection.
            _AlertsHelper = NotifyCollectionChangedHelper<AlertElement>.Create(errorManager.Alerts, AlertAdded, AlertRemoved);
        }

        #endregion
        
        #region P R O P E R T I E S

        /// <summary>
        /// Gets the currently active <see cref="AlertElement"/>s.
        /// </summary>
        public RangeObservableCollection<AlertElement> Alerts { get; private set;}

        /// <summary>
        /// Gets or sets a value indicating whether the alerts part of the list is expanded
        /// or displayed in the small view.
        /// </summary>
        /// <remarks>
        /// If there are no alerts, this value will automatically be set to false.
        /// </remarks>
        public bool IsExpanded
        {
            get
            {
                return _IsExpanded;
            }
            set
            {
                if (_IsExpanded != value)
                {
                    _IsExpanded = value;
                    RaisePropertyChanged(() => IsExpanded);
                }
            }
        }
        
        #endregion
        
        #region E V E N T   H A N D L I N G

        /// <summary>
        /// A new alert expands the list before it is inserted, so the expanded view is open when
        /// the item appears.
        /// </summary>
        private void AlertAdded(AlertElement obj)
        {
            IsExpanded = true;
            Alerts.Insert(0, obj);
        }
        
        /// <summary>
        /// Collapses only when the last alert goes; removing an alert that is not in the list does
        /// nothing beyond the count check.
        /// </summary>
        private void AlertRemoved(AlertElement obj)
        {
            Alerts.Remove(obj);
            if (Alerts.Count == 0)
            {
                IsExpanded = false;
            }
        }
        #endregion
    }
}
