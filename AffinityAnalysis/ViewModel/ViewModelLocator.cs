/*
 * Locator that XAML binds to for view models: it resolves the main window view model from the
 * global factory and, for the designer, builds sample error-list, data-selection and
 * raw-inspection view models filled with fake alerts, storages and analyses. The design-time
 * instances are created lazily once and kept in static fields, so every locator instance shares
 * them. It also exposes two counters, one for series pool size and one for wild pool objects, and
 * each raises its own event only when its value actually changes.
 */
using AffinityAnalysis.Framework;
using AffinityAnalysis.Model;
using BrinoZo;
using LanbeLix.Alerts;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Autofac;
using BrinoZo.UndoRedo;
using AffinityAnalysis.ViewModel.ProjectTree;
using AffinityAnalysis.ViewModel.RawInspection;
using AffinityAnalysis.ViewModel.DataSelection;

namespace AffinityAnalysis.ViewModel
{
	public class ViewModelLocator
	{
		private static bool? _isInDesignMode;

		/// <summary>
		/// Breaks into the debugger only when one is attached; otherwise it does nothing.
		/// </summary>
		public static void CallDebugger()
		{
			if (Debugger.IsAttached)
				Debugger.Break();
		}

		public static bool IsInDesignModeStatic
		{
			get
			{
				// Computed on first access and cached in the nullable field, so later reads do not
				// query WPF again.
				if (_isInDesignMode == null)
				{
					var prop = DesignerProperties.IsInDesignModeProperty;
					_isInDesignMode = (bool)DependencyPropertyDescriptor.FromProperty(prop, typeof(FrameworkElement)).Metadata.DefaultValue;
				}

				return _isInDesignMode.Value;
			}
		}

		public bool IsInDebugMode { get { return false; } }

		public MainWindowViewModel MainWindowViewModel
		{
			// Resolved from GlobalFactory on every read rather than stored here.
			get { return GlobalFactory.Instance.Resolve<MainWindowViewModel>(); }
		}

		#region Designer properties 
		private static ErrorListViewModel _ErrorListViewModel;
		public ErrorListViewModel ErrorListViewModelDesignTime
		{
			get
			{
				if (_ErrorListViewModel == null)
				{
					// The factory must be initialized before ErrorManager can be resolved; the
					// sample alerts mix errors and warnings, include one without a description,
					// and two are built by parsing binding error text.
					GlobalFactory.InitializeFactoryForApplication();
					ErrorManager manager = GlobalFactory.Instance.Resolve<ErrorManager>();
					manager.Alerts.Add(new AlertElement { Name = "KAPUT", AlertType = AlertType.Error, Description = "Ich bin KAPUT" });
					manager.Alerts.Add(BindingErrorAlert.CreateAlertFromBindingErrorString(@"System.Windows.Data Error: 40 : BindingExpression paths error: 'IsIncluded' property not found on 'object' ''TimeTrace' (HashCode=49240267)'. BindingExpression:Path=IsIncluded; DataItem='TimeTrace' (HashCode=49240267); target element is 'ContentPresenter' (Name='NoToggleHeader'); target property is 'NoTarget' (type 'Object')"));
					manager.Alerts.Add(BindingSourceErrorAlert.CreateAlertFromBindingErrorString(@"System.Windows.Data Error: 4 : Cannot find source for binding with reference 'RelativeSource FindAncestor, AncestorType='Custom.HeaderTreeView.HeaderTreeView', AncestorLevel='1''. BindingExpression:Path=DepthLength; DataItem=null; target element is 'HeaderTreeViewItem' (Name=''); target property is 'DepthLength' (type 'Double')"));
					manager.Alerts.Add(new AlertElement { Name = "Ouin", AlertType = AlertType.Warning, Description = "Pas fort..." });
					manager.Alerts.Add(new AlertElement { Name = "Vide", AlertType = AlertType.Error });
					manager.Alerts.Add(new AlertElement { Name = "PasVIde", AlertType = AlertType.Warning, Description = "Pas fort..." });
					_ErrorListViewModel = new ErrorListViewModel(manager);
					_ErrorListViewModel.IsExpanded = true;
				}
				return _ErrorListViewModel;
			}
		}

		private static DataSelectionViewModel _DataSelectionViewModel;
		private DataSelectionViewModel DataSelectionViewModel
		{
			get
			{
				if (_DataSelectionViewModel == null)
				{
					GlobalFactory.InitializeFactoryForApplication();
					// A fresh ProjectManager with a named, commented project backs a fresh
					// ApplicationContext, and one dragging coordinator is shared by the tree and
					// the data-selection view model.
					var projectManager = new ProjectManager();
					projectManager.CurrentProject.Name = "Super projet magique";
					projectManager.CurrentProject.Comments = "Rien à dire";

					var runDragginCoordinator = new RunDraggingCoordinator();
					var projectTreeViewModel = new ProjectTreeViewModel(projectManager, runDragginCoordinator);
					// Reading MainWindowViewModel here resolves it from the factory to obtain a
					// child task postponer context.
					_DataSelectionViewModel = new DataSelectionViewModel(projectManager, projectTreeViewModel, new ApplicationContext(projectManager), runDragginCoordinator, MainWindowViewModel.TaskPostponerContext.CreateChild());

					_DataSelectionViewModel.DataStorages.Add(DesignerDataStorage.GenerateFakeDataStorage());
					_DataSelectionViewModel.DataStorages.Add(DesignerDataStorage.GenerateFakeDataStorage());

					projectTreeViewModel.Analyses.Add(DesignerAnalysisTree.GenerateFakeAnalysis());
					projectTreeViewModel.Analyses.Add(DesignerAnalysisTree.GenerateFakeAnalysis());
				}

				return _DataSelectionViewModel;
			}
		}

		private static RawDataInspectionViewModel _RawDataInspectionViewModel;
		public RawDataInspectionViewModel RawDataInspectionViewModel
		{
			get
			{
				if (_RawDataInspectionViewModel == null)
				{
					GlobalFactory.InitializeFactoryForApplication();
					var projectManager = new ProjectManager();
					projectManager.CurrentProject.Name = "Super projet magique";
					projectManager.CurrentProject.Comments = "Rien à dire";

					var runDragginCoordinator = new RunDraggingCoordinator();
					var projectTreeViewModel = new ProjectTreeViewModel(projectManager, runDragginCoordinator);
					// Built from its own ProjectManager and ApplicationContext, separate from the
					// data-selection sample's.
					_RawDataInspectionViewModel = new RawDataInspectionViewModel(new ApplicationContext(projectManager), projectManager);

					projectTreeViewModel.Analyses.Add(DesignerAnalysisTree.GenerateFakeAnalysis());
					projectTreeViewModel.Analyses.Add(DesignerAnalysisTree.GenerateFakeAnalysis());
				}
				return _RawDataInspectionViewModel;
			}
		}
		#endregion

		#region Series pool count counter
		/// <summary>
		/// The public backing event and the wrapper accessor share one delegate, so handlers added
		/// through either one are raised by OnSeriesPoolCountChanged.
		/// </summary>
		public event EventHandler _SeriesPoolCountChanged;
		public event EventHandler SeriesPoolCountChanged
		{
			add { _SeriesPoolCountChanged += value; }
			remove { _SeriesPoolCountChanged -= value; }
		}

		private int _SeriesPoolCount;
		public int SeriesPoolCount
		{
			get { return _SeriesPoolCount; }
			set
			{
				// Raises only on an actual change; setting 5 when the count is already 5 fires
				// nothing.
				if (_SeriesPoolCount != value)
				{
					_SeriesPoolCount = value;
					OnSeriesPoolCountChanged();
				}
			}
		}

		protected virtual void OnSeriesPoolCountChanged()
		{
			// The delegate is copied before the null check so an unsubscribe between the check and
			// the call cannot leave it null.
			var handler = _SeriesPoolCountChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
		#endregion

		#region Wild Pool objects counter
		public event EventHandler WildPoolObjectsCountChanged;

		private int _WildPoolObjectsCount;
		public int WildPoolObjectsCount
		{
			get { return _WildPoolObjectsCount; }
			set
			{
				// Same change-only rule as the series pool count.
				if (_WildPoolObjectsCount != value)
				{
					_WildPoolObjectsCount = value;
					OnWildPoolObjectsCountChanged();
				}
			}
		}

		protected virtual void OnWildPoolObjectsCountChanged()
		{
			var handler = WildPoolObjectsCountChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		#endregion
	}
}
