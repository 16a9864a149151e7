/*
 * Backs the raw data inspection panel: it holds a fixed list of six inspection tabs that share the
 * ApplicationContext, and tracks which tab is selected and whether the panel is visible or pinned.
 * Selecting a tab hides the previously selected one and shows the new one through each tab's
 * Visible flag. The pinned state is not held here but lives in the global application options, and
 * change notifications come from the options' changed event, so the flag stays in sync however it
 * is changed.
 */
using System.Collections.Generic;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.DataSelection;
using AffinityAnalysis.ViewModel.RawInspection;
using BrinoZo;

namespace AffinityAnalysis.ViewModel
{
    public class RawDataInspectionViewModel : ObservableObject
    {
        #region Field

		private DelegateCommand _TogglePinnedStateCommand;
		private bool _IsVisible;
        private IRawDataInspectionTabViewModel _selectedTab;

        #endregion

		#region Properties

	    public DelegateCommand TogglePinnedStateCommand
	    {
		    get { return _TogglePinnedStateCommand; }
		    private set 
		    {
			    _TogglePinnedStateCommand = value;
		    }
	    }
        public List<IRawDataInspectionTabViewModel> ChildTabs { get; private set; }
        public ApplicationContext Context { get; private set; }

		public bool IsVisible
	    {
		    get
		    {
			    return _IsVisible;
		    }
		    set
		    {
			    if(_IsVisible != value)
			    {
				    _IsVisible = value;
				    RaisePropertyChanged(()=>IsVisible);
			    }
		    }
	    }

	    public bool IsPinned
	    {
		    get
		    {
			    return ApplicationOptions.Instance.IsRawInspectionWindowPinned;
		    }
		    // The setter raises no notification itself; the options changed event subscribed in
		    // the constructor does that.
		    set
		    {
			    ApplicationOptions.Instance.IsRawInspectionWindowPinned = value;
		    }
	    }
        public IRawDataInspectionTabViewModel SelectedTab
        {
            get 
            { 
                return _selectedTab; 
            }
            set 
            {
                // Re-selecting the current tab does nothing. Setting null only hides the previous
                // tab, and no tab is shown.
                if (_selectedTab != value)
                {
                    if (_selectedTab != null)
                    {
                        _selectedTab.Visible = false;
                    }
                    _selectedTab = value;
                    if (_selectedTab != null)
                    {
                        _selectedTab.Visible = true;
                    }
                }
            }
        }
        #endregion
		
		#region constructor

        /// <summary>
        /// Not possible to use the default constructor for XAML implicit datatemplates, because we need the ApplicationContext as argument.
        /// </summary>
        public RawDataInspectionViewModel(ApplicationContext context, ProjectManager projectManager)
        {
            Context = context;

			// The field already defaults to false, so this raises no change notification.
			IsVisible = false;
			TogglePinnedStateCommand = new DelegateCommand(()=>
			{
				IsPinned = !IsPinned;
			});
			
			ApplicationOptions.Instance.IsRawInspectionWindowPinnedChanged += (sender, args) => RaisePropertyChanged(() => IsPinned);

            ChildTabs = new List<IRawDataInspectionTabViewModel>();
			// The list order fixes the tab order; only this first tab is built without the project
			// manager.
			ChildTabs.Add(new PropertiesInspectionViewModel(Context));
            ChildTabs.Add(new MSTTraceInspectionViewModel(Context, projectManager));
            ChildTabs.Add(new CapScanInspectionViewModel(Context, projectManager));
            ChildTabs.Add(new CapillaryShapeInspectionViewModel(Context, projectManager));
            ChildTabs.Add(new InitialFluorescenceInspectionViewModel(Context, projectManager));
            ChildTabs.Add(new BleachingRateInspectionViewModel(Context, projectManager));
            // The third tab, the capillary scan inspection, starts selected, and the setter marks
            // it visible.
            SelectedTab = ChildTabs[2];
        }
		#endregion
    }
}
