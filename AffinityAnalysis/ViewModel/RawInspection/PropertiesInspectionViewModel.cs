/*
 * Presents the kind and the metadata label/value pairs of whatever item the application context
 * has selected. When the selection changes, the handler moves its metadata-change subscription
 * from the old item to the new one and raises change notifications for both properties; a metadata
 * change on the selected item refreshes only the list. Both properties read Context.SelectedItem
 * at the moment they are asked, while the private field only remembers which item carries the
 * subscription.
 */
using System;
using System.Collections.Generic;
using LanveRo.Model;

namespace AffinityAnalysis.ViewModel.RawInspection {
    /// <summary>
    /// View model displaying the properties of the currently selected analysis element
    /// </summary>
    class PropertiesInspectionViewModel : BaseSelectedItemCentricRawDataInspectionTabViewModel {


        #region public attributes
        /// <summary>
        /// Display name of the kind of the currently selected item
        /// </summary>
        public string SelectedItemKind {
            get {
                IProjectItemModel currentlySelectedItem = Context.SelectedItem;
                if (currentlySelectedItem == null) {
                    return "No selected item!";
                }
                // Matches the runtime type's simple name without its namespace, so a subclass with
                // another name falls to the default, and any unlisted type yields "Unknown kind of
                // item".
                switch (currentlySelectedItem.GetType().Name) {
                case "AnalysisModel":
                    return "Analysis-Set";
                case "MergeSetModel":
                    return "Merge-Set";
                case "RunModel":
                    return "Run";
                case "MSTModel":
                    return "MST trace";
                default:
                    return "Unknown kind of item";
                }
            }
        }
        #endregion


        #region private attribute(s)
        /// <summary>
        /// Keeping track of the currently selected item in order to 
        /// eventually unlink from events after the selection was changed
        /// </summary>
        IProjectItemModel _currentlySelectedItem;
        #endregion


        #region construction and initialization
        public PropertiesInspectionViewModel(ApplicationContext context)
            : base("Properties", context)
        {
            
        }
        #endregion


        #region event resonse handler(s)
        protected override void SelectedItemChanged(object sender, EventArgs e) {
            // Detaching from the previous item first means its metadata changes no longer refresh
            // this list once it is deselected; a null selection leaves nothing attached.
            if (_currentlySelectedItem != null) {
                _currentlySelectedItem.ListOfMetaDataLabelsAndValuesChanged -= CurrentlySelectedItem_OnListOfMetaDataLabelsAndValuesChanged;
            }
            _currentlySelectedItem = Context.SelectedItem;
            if (_currentlySelectedItem != null) {
                _currentlySelectedItem.ListOfMetaDataLabelsAndValuesChanged += CurrentlySelectedItem_OnListOfMetaDataLabelsAndValuesChanged;
            }
            RaisePropertyChanged(() => SelectedItemKind);
            RaisePropertyChanged(() => ListOfNameValueTuples);
        }

        private void CurrentlySelectedItem_OnListOfMetaDataLabelsAndValuesChanged(object sender, EventArgs eventArgs) {
            RaisePropertyChanged(() => ListOfNameValueTuples);
        }
        #endregion


        #region public attributes
        /// <summary>
        /// MetaData is represented as a name/value list
        /// </summary>
        public List<Tuple<string, string>> ListOfNameValueTuples {
            get {
                IProjectItemModel currentlySelectedItem = Context.SelectedItem;
                if (currentlySelectedItem != null) {
                    return currentlySelectedItem.ListOfMetaDataLabelsAndValues;
                }
                // A fresh empty list when nothing is selected, so bindings get no rows instead of
                // null.
                return new List<Tuple<string, string>>();
            }
        }
        #endregion
    }
}
