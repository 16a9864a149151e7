/*
 * Coordinates the main window of the application: it builds the four workflow steps, the raw data
 * inspection panel, the error list and the shared ApplicationContext, and wires their events to
 * its own properties. Project and analysis changes reach it through Changing/Changed event pairs,
 * which detach handlers from the outgoing object and attach them to the incoming one. Those
 * handlers recompute derived flags such as whether the current analysis has runs, which decide
 * whether later steps count as done and whether a report can be generated. Switching steps goes
 * through the undo manager, and closing the window is routed through an asynchronous confirmation
 * guarded by a flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.DataSelection;
using AffinityAnalysis.ViewModel.ProjectTree;
using AffinityAnalysis.ViewModel.ReusableViewsViewModel;
using ApplicationFramework.ViewModels;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model;
using BrinoZo;
using BrinoZo.IO;
using BrinoZo.PropertyWrapper;
using LanbeLix;
using BrinoZo.UndoRedo;
using LanbeLix.Alerts;


namespace AffinityAnalysis.ViewModel
{
    public class MainWindowViewModel : ObservableObject, IMainWindowViewModel
    {
        #region Fields

        /// <summary>
        /// Kept as fields because their IsDone state is recomputed here and because report
        /// generation passes them to the report generator.
        /// </summary>
        private readonly DoseResponseFitViewModel _doseResponseFitViewModel;
        private readonly CompareResultsViewModel _compareResultsViewModel;
        private readonly ProjectManager _projectManager;
        private readonly ZoomExtentManager _zoomExtentManager;
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked.Exchange in OnClosing, so a second closing
        /// request made while the confirmation is pending is let through instead of asking again.
        /// </summary>
        private int _closing;
        private IWorkflowViewModel _currentWorkflowStep;
        private bool _IsGeneratingProject;

        #endregion

        #region Properties

        public AsyncCommand<CancelEventArgs> ClosingCommand { get; private set; }
	    public DelegateCommand UndoCommand { get; private set; }
	    public DelegateCommand RedoCommand { get; private set; }
	    public DelegateCommand GenerateReportCommand { get; private set; }
        public TaskPostponerContext TaskPostponerContext { get; private set; }
        public MainProjectViewModel MainProjectVM { get; private set; }
        public DataSelectionViewModel DataSelectionViewModel { get; private set; }
        public RawDataInspectionViewModel RawDataInspectionViewModel { get; private set; }
        public ObservableCollection<IWorkflowViewModel> WorkflowSteps { get; private set; }
        public ErrorListViewModel ErrorListViewModel { get; private set; }
        public SwitchBackToSpecificStepViewModel SwitchBackToDataSelectionStepViewModel { get; private set; }
        public SwitchBackToSpecificStepViewModel SwitchBackToDoseResponseStepViewModel { get; private set; }
        public ProjectDataSelectionMediator ProjectDataSelectionMediator { get; private set; }

        public ApplicationContext Context { get; private set; }

        public IWorkflowViewModel CurrentWorkflowStep
        {
            get
            {
                return _currentWorkflowStep;
            }
            set
            {
                // Once a step is set, a change made outside an undo/redo is handed to the undo
                // manager as a property command and the setter returns without assigning. The
                // field is written directly only on the first assignment, when it is still null,
                // or while an undo or redo is executing.
                if (_currentWorkflowStep != value)
                {
                    if (_currentWorkflowStep != null)
                    {
                        UndoManager undoManager = GlobalFactory.Instance.Resolve<UndoManager>();
                        if (!undoManager.IsExecutingUndoRedoCommand)
                        {
                            PropertyUndoableCommand command = PropertyUndoableCommand.CreatePropertyUndoableCommand(this, () => CurrentWorkflowStep, value, "Changed Workflow Step");
                            undoManager.AddCommandAndExecute(command);
                            return;
                        }
                    }
                    _currentWorkflowStep = value;
                    RaisePropertyChanged(() => CurrentWorkflowStep);
                }
            }
        }

        public AnalysisModel CurrentAnalysis
        {
            get
            {
                return Context.CurrentAnalysis;
            }
        }

        private void OnCurrentAnalysisChanging(object sender, EventArgs eventArgs)
        {
            // Runs before the context swaps analyses, so handlers come off the outgoing analysis
            // while it is still CurrentAnalysis.
            RegisterAnalysis(false);
        }

        private void OnCurrentAnalysisChanged(object sender, EventArgs eventArgs)
        {
            RegisterAnalysis(true);
        }

        private void RegisterAnalysis(bool register)
        {
            // Subscriptions are made and removed only when an analysis exists. The dependent flags
            // are refreshed even when it is null, so the steps and the report command fall back to
            // their "no runs" state.
            if (CurrentAnalysis != null)
            {
                if (register)
                {
                    CurrentAnalysis.UseKdFitEquationChanged += AnalysisFitEquationEnabledChanged;
                    CurrentAnalysis.UseHillFitEquationChanged += AnalysisFitEquationEnabledChanged;
                    Context.CurrentAnalysisElementsAggregator.Runs.CollectionChanged += CurrentAnalysisRunsOnCollectionChanged;
                }
                else
                {
                    Context.CurrentAnalysisElementsAggregator.Runs.CollectionChanged -= CurrentAnalysisRunsOnCollectionChanged;
                    CurrentAnalysis.UseKdFitEquationChanged -= AnalysisFitEquationEnabledChanged;
                    CurrentAnalysis.UseHillFitEquationChanged -= AnalysisFitEquationEnabledChanged;
                }
            }
            TriggerChangedEventAboutCurrentAnalysisRunsDependencies();
        }

        public string Title
        {
            get
            {
                // With no project the title is empty. Otherwise, for example, an empty name and a
                // path ending in "Study1.xyz" give "Study1 - " followed by the application name
                // and version, with " *" appended while the undo manager reports unsaved changes.
                if (_projectManager.CurrentProject == null)
                    return string.Empty;
                string fileName = _projectManager.CurrentProject.Name;
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = Path.GetFileNameWithoutExtension(_projectManager.CurrentProject.Path);
                    // Path.GetFileNameWithoutExtension returns null for a null path; this keeps
                    // the null from reaching the builder.
                    if (fileName == null)
                        fileName = string.Empty;
                }
                StringBuilder b = new StringBuilder();
                if (!string.IsNullOrEmpty(fileName))
                    b.Append(fileName + " - ");
                b.Append(PrettyVersion.GetPrettyAppNameAndVersion("MO.Affinity Analysis"));
                if (UndoManager.Instance.IsDirty)
                {
                    b.Append(" *");
                }
                return b.ToString();
            }
        }

        public bool IsBusy
        {
            get
            {
                return this.MainProjectVM.IsBusy || this.IsGeneratingProject;
            }
        }
        public bool IsGeneratingProject
        {
            get { return _IsGeneratingProject; }
            set
            {
                if (_IsGeneratingProject != value)
                {
                    _IsGeneratingProject = value;
                    RaisePropertyChanged(() => IsGeneratingProject);
                    // IsBusy is computed from this flag, so its binding is told to re-read it as
                    // well.
                    RaisePropertyChanged(()=> IsBusy);
                }
            }
        }
        public bool CurrentAnalysisHasRuns
        {
            get
            {
                return CurrentAnalysis != null && Context.CurrentAnalysisElementsAggregator.Runs.Any();
            }
        }

        public bool CurrentAnalysisHasFitEquationsEnabled
        {
            get
            {
                // Because it requires runs, this stays false for an analysis with no runs even if
                // fit equations are enabled.
                return CurrentAnalysisHasRuns && CurrentAnalysis.EnabledFitEquationTypes.Any();
            }
        }

        public bool IsInExpertMode
        {
            get
            {
                return CurrentAnalysis != null && CurrentAnalysis.IsInExpertMode;
            }
        }
        #endregion
		
        public MainWindowViewModel()
		{
            UndoManager undoManager = GlobalFactory.Instance.Resolve<UndoManager>();
            // The lambdas read UndoCommand and RedoCommand only when the events fire, which is
            // after both are assigned below.
            undoManager.CanUndoChanged += (o, e) => UndoCommand.RaiseCanExecuteChanged();
			undoManager.CanRedoChanged += (o, e) => RedoCommand.RaiseCanExecuteChanged();
			undoManager.IsDirtyChanged += (sender, args) => RaisePropertyChanged(() => Title);

			UndoCommand = new DelegateCommand(undoManager.UndoLastCommand, () => undoManager.CanUndo);
			RedoCommand = new DelegateCommand(undoManager.RedoLastCommand, () => undoManager.CanRedo);
			
			ClosingCommand = new AsyncCommand<CancelEventArgs>(OnClosing);
		    GenerateReportCommand = new DelegateCommand(GenerateReport, CanGenerateReport);

            ErrorListViewModel = new ErrorListViewModel(GlobalFactory.Instance.Resolve<ErrorManager>());

            _projectManager = new ProjectManager();
            _projectManager.CurrentProjectChanging += (sender, args) => RegisterCurrentProject(false);
            _projectManager.CurrentProjectChanged += (sender, args) => RegisterCurrentProject(true);
		    TaskPostponerContext = new TaskPostponerContext();
		    var runDraggingCoordinator = new RunDraggingCoordinator();

		    var projectTreeViewModel = new ProjectTreeViewModel(_projectManager, runDraggingCoordinator);
		    // Context must exist before the step view models below, which all take it as a
		    // constructor argument.
		    Context = new ApplicationContext(_projectManager);
            new ProjectTreeAndContextMediator(projectTreeViewModel, Context);

			WorkflowSteps = new ObservableCollection<IWorkflowViewModel>();
            // The handler is attached before any step is added, so each Add renumbers the list:
            // project 1, data selection 2, dose response 3, compare results 4.
            WorkflowSteps.CollectionChanged += WorkflowStepsOnCollectionChanged;

            DataSelectionViewModel = new DataSelectionViewModel(_projectManager, projectTreeViewModel, Context, runDraggingCoordinator, TaskPostponerContext.CreateChild());
		    // Created before MainProjectVM because that constructor takes the mediator as an
		    // argument.
		    ProjectDataSelectionMediator = new ProjectDataSelectionMediator(this, DataSelectionViewModel);
            MainProjectVM = new MainProjectViewModel(_projectManager, ProjectDataSelectionMediator, DataSelectionViewModel.OpenDataFilesCommand, new ReadOnlyPropertyWrapper<bool>(DataSelectionViewModel, () => DataSelectionViewModel.HasDataToShow));
            MainProjectVM.IsBusyChanged += (sender, args) => RaisePropertyChanged(() => IsBusy);
            WorkflowSteps.Add(MainProjectVM);
			
            WorkflowSteps.Add(DataSelectionViewModel);

		    _doseResponseFitViewModel = new DoseResponseFitViewModel(projectTreeViewModel, Context, _projectManager, TaskPostponerContext.CreateChild(), GenerateReportCommand);
            WorkflowSteps.Add(_doseResponseFitViewModel);

            _compareResultsViewModel = new CompareResultsViewModel(projectTreeViewModel, Context, _projectManager, 
				TaskPostponerContext.CreateChild(), GenerateReportCommand);
			WorkflowSteps.Add(_compareResultsViewModel);

            // Not added to WorkflowSteps, so it gets no step index; report generation reads it
            // directly.
            RawDataInspectionViewModel = new RawDataInspectionViewModel(Context, _projectManager);
			
            SwitchBackToDataSelectionStepViewModel = new SwitchBackToSpecificStepViewModel(this, DataSelectionViewModel);
            SwitchBackToDoseResponseStepViewModel = new SwitchBackToSpecificStepViewModel(this, _doseResponseFitViewModel);
            Context.CurrentAnalysisChanging += OnCurrentAnalysisChanging;
            Context.CurrentAnalysisChanged += OnCurrentAnalysisChanged;
            new LigandZeroConcentrationWatcher(_projectManager, DataSelectionViewModel.DataStorages);

            _zoomExtentManager = new ZoomExtentManager(Context, TaskPostponerContext.CreateChild());
            // Hooks whatever project and analysis are already current, because their Changed
            // events fired before these handlers existed or will not fire for the initial values.
            RegisterCurrentProject(true);
            RegisterAnalysis(true);

            // A constructor cannot await, so this call only starts the project load and the
            // constructor carries on.
            MainProjectVM.OpenProjectFromArgumentsIfPresentAsync();

            var filesFromArguments = GetFilesFromArguments();
            if (filesFromArguments.Count > 0)
            {
                // If no step has been set yet, the setter assigns this step directly, so the
                // switch does not become an undo entry.
                CurrentWorkflowStep = DataSelectionViewModel;
                DataSelectionViewModel.OpenDataFiles(filesFromArguments);
            }
        }

        private void WorkflowStepsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            // Every change renumbers all steps from 1 in list order, so a removal or insertion
            // keeps the indices contiguous.
            for (int i = 0; i < WorkflowSteps.Count; i++)
            {
                WorkflowSteps[i].Index = i + 1;
            }
        }

        private void RegisterCurrentProject(bool register)
        {
            // With no project there is nothing to attach to and the title is not refreshed here.
            if (_projectManager.CurrentProject == null)
                return;

            if (register)
            {
                _projectManager.CurrentProject.NameChanged += CurrentProjectPropertyChanged;
                _projectManager.CurrentProject.PathChanged += CurrentProjectPropertyChanged;
            }
            else
            {
                _projectManager.CurrentProject.NameChanged -= CurrentProjectPropertyChanged;
                _projectManager.CurrentProject.PathChanged -= CurrentProjectPropertyChanged;
            }
            RaisePropertyChanged(() => Title);
        }

        private void CurrentProjectPropertyChanged(object sender, EventArgs eventArgs)
        {
            RaisePropertyChanged(() => Title);
        }

        private void AnalysisFitEquationEnabledChanged(object sender, EventArgs e)
        {
            UpdateCompareResultsStepState();
            RaisePropertyChanged(() => CurrentAnalysisHasFitEquationsEnabled);
        }

        private List<string> GetFilesFromArguments()
        {
            // The first element is skipped as the executable. Empty arguments, one fixed literal,
            // and anything the data selection step cannot open are dropped.
            var args = Environment.GetCommandLineArgs();

            // skip exe and filter non-file-args. This happens e.g. when running the exe file with the visual studio debugger.
            return args.Skip(1).Where(arg => arg != "Banana").Where(arg => !string.IsNullOrEmpty(arg) && DataSelectionViewModel.CanOpenFile(arg)).ToList();
        }

        #region Generate Report

        private bool CanGenerateReport()
        {
            // Needs both an analysis and at least one run in it;
            // TriggerChangedEventAboutCurrentAnalysisRunsDependencies re-queries this whenever the
            // runs or the analysis change.
            if (Context.CurrentAnalysis != null && CurrentAnalysisHasRuns)
            {
                return true;
            }
            return false;
        }

        private async void GenerateReport()
        {
            if (_projectManager.CurrentProject == null)
                return;

            // Open pdf save file dialog
            string initalPdfFileName = _projectManager.CurrentProject.GetDefaultNameForProjectRelatedFiles(CurrentAnalysis,
                "FullReport");
            // A null or empty result from the dialog makes the method return without generating
            // anything.
            string fullFileName = GlobalFactory.Instance.Resolve<IIOService>().SaveFileDialog(
                initalPdfFileName, "PDF (*.pdf)|*.pdf");

            // Check valid filename
            if (string.IsNullOrEmpty(fullFileName))
                return;

            // Check if file is locked (e.g opened in Acrobat)
            var fileInfo = new FileInfo(fullFileName);
            // Checked before the busy flag is set, so a locked file ends the command without
            // touching the selection or the busy state.
            if (fileInfo.IsLocked())
            {
                MessageBox.Show("Can't overwrite existing file, because it seems to be currently in use by another program. Close it and try again.");
                return;
            }
            
			IsGeneratingProject = true;
            // The rendering of the charts need always the selected item as the current analysis
            IProjectItemModel lastSelectedItem = Context.SelectedItem;
            // The previous selection is saved first and restored after the report, whether
            // generation succeeded or failed.
            Context.SelectedItem = Context.CurrentAnalysis;
            
			// The application stays busy through IsGeneratingProject for the whole awaited
			// generation, including the success prompt below.
			if (await ReportGenerator.CreateReport(fullFileName, Context, RawDataInspectionViewModel, _compareResultsViewModel, _doseResponseFitViewModel))
            {
                if (MessageBox.Show("The report generation was successful. Do you want to open the file?", "Success",
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    Process.Start(fullFileName);
            }
            else
            {
                MessageBox.Show("Failed to generate report!");
            }
            Context.SelectedItem = lastSelectedItem;
            IsGeneratingProject = false;
        }

        #endregion

        private async Task OnClosing(CancelEventArgs args)
        {
            // The first request stores 1 and goes on. A later request while the flag is 1 returns
            // without setting Cancel, so the close that Shutdown triggers is allowed to proceed.
            if ( Interlocked.Exchange(ref _closing, 1) == 1)
                // closing in progress. do not confirm again.
                return;

            // Cancel must be set before the first await, because the closing event has finished
            // with its arguments by the time the awaited call returns.
            args.Cancel = true;
            if (await MainProjectVM.Close())
            {
                Application.Current.Shutdown();
            }
            else
            {
                // Resetting the flag after a refused close makes the next close request ask for
                // confirmation again.
                _closing = 0;
            }
        }

        private void CurrentAnalysisRunsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            TriggerChangedEventAboutCurrentAnalysisRunsDependencies();
        }

        private void TriggerChangedEventAboutCurrentAnalysisRunsDependencies()
        {
            // Both flags are raised because the fit-equation flag also depends on whether runs
            // exist.
            RaisePropertyChanged(() => CurrentAnalysisHasRuns);
            RaisePropertyChanged(() => CurrentAnalysisHasFitEquationsEnabled);
            UpdateDoseResponseFitStepState();
            UpdateCompareResultsStepState();
            GenerateReportCommand.RaiseCanExecuteChanged();
        }

        private void UpdateDoseResponseFitStepState()
        {
            // The dose response step counts as done as soon as the current analysis has at least
            // one run.
            _doseResponseFitViewModel.IsDone = CurrentAnalysisHasRuns;
        }
        private void UpdateCompareResultsStepState()
        {
            // The compare results step counts as done only when there are runs and at least one
            // fit equation type is enabled.
            _compareResultsViewModel.IsDone = CurrentAnalysisHasFitEquationsEnabled;
        }
    }
}
