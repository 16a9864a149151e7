/*
 * Backs the data-selection workflow step. It turns instrument data files chosen by the user into
 * data-storage view models and gathers the runs of all their experiments into one list of
 * thumbnails. From there the user can create analyses, remove the selected project item, or
 * auto-append every compatible run to the current analysis as new merge sets. Collection and
 * selection changes go through the UndoManager as undoable commands, often grouped so that one
 * undo reverts a whole user action. Flags and command availability stay current through
 * subscriptions to the project manager, the current project's analyses, the context's selection
 * and current analysis, each storage's loading state and the drag coordinator. Selection is synced
 * both ways between the context's selected run and the matching thumbnail.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AffinityAnalysis.Framework;
using AffinityAnalysis.Model;
using AffinityAnalysis.Properties;
using AffinityAnalysis.ViewModel.DataSelection;
using AffinityAnalysis.ViewModel.ProjectTree;
using ApplicationFramework.Models;
using JetBrains.Annotations;
using LanveRo.Model;
using LanveRo.Model.PipelineModel;
using BrinoZo;
using LanbeLix;
using BrinoZo.UndoRedo;

namespace AffinityAnalysis.ViewModel
{
  public class DataSelectionViewModel : BaseWorkflowStepViewModel
  {
    /// <summary>
    /// The order matters here. The run context coordinator, DataStorages and its helper must exist
    /// before RegisterProject and the property setters run, because those raise notifications and
    /// the setters forward to the coordinator.
    /// </summary>
    public DataSelectionViewModel(
      ProjectManager<ProjectModel> projectManager,
      ProjectTreeViewModel projectTree, ApplicationContext context,
      IRunDraggingCoordinator runDraggingCoordinator, ITaskPosponerUser zoomExtentPostponerContext)
    {
      IsDone = true;

      ProjectTree = projectTree;
      Context = context;
      _projectManager = projectManager;
      RunDraggingCoordinator = runDraggingCoordinator;
      _zoomExtentPostponerContext = zoomExtentPostponerContext;

      AllAvailableRuns = new RangeObservableCollection<IRunDataSelectionViewModel>();
      // This is one shared coordinator. ExperimentAdded hands it to every run view model, so a
      // display type or region type set here applies to all thumbnails at once.
      _runContextCoordinator = new RunContextCoordinator(projectManager, context, _zoomExtentPostponerContext);
      _runContextCoordinator.ThumbnailDisplayTypeChanged += RunContextThumbnailDisplayTypeChanged;
      _runContextCoordinator.DataSelectionHotColdRegionTypeChanged +=
        (sender, args) => RaisePropertyChanged(() => DoseResponseRegionType);

      _ioService = GlobalFactory.Instance.Resolve<IIOService>();
      OpenDataFilesCommand = new DelegateCommand(OpenDataFiles);
      CreateNewMSTAnalysisCommand = new DelegateCommand(CreateAndInitializeNewMSTAnalysis);
      CreateNewInitialFluorescenceAnalysisCommand = new DelegateCommand(CreateAndInitializeNewInitialFluorescenceAnalysis);
      RemoveSelectedItemCommand = new DelegateCommand(RemoveCurrentSelectedItem, CanRemoveCurrentSelectedItem);
      RemoveDataStorageCommand = new DelegateCommand<IDataStorageViewModel>(RemoveDataStorage);
      RemoveAllDataStoragesCommand = new DelegateCommand(RemoveAllDataStorages, CanRemoveAllDataStorages);
      AutoAppendRunsCommand = new DelegateCommand(AutoAppendRuns, CanAutoAppendRuns);

      DataStorages = new RangeObservableCollection<IDataStorageViewModel>();
      // The helper calls DataStorageAdded or DataStorageRemoved as storages enter or leave
      // DataStorages. Those in turn hook up or tear down the storages' experiments and runs.
      _dataStorageHelper = NotifyCollectionChangedHelper<IDataStorageViewModel>.Create(DataStorages, DataStorageAdded, DataStorageRemoved);
      DataStorageHierachy = new DataStorageHierachy(DataStorages);

      // The old project's Analyses handler is detached before the switch and the new one's
      // attached after it, so only the current project feeds AnalysesOnCollectionChanged. The
      // direct call covers a project already loaded at construction.
      ProjectManager.CurrentProjectChanging += (sender, args) => RegisterProject(false);
      ProjectManager.CurrentProjectChanged += (sender, args) => RegisterProject(true);
      RegisterProject(true);

      // Both setters write through to the coordinator, whose change events raise this class's
      // property notifications.
      ThumbnailDisplayType = ThumbnailDisplayType.MSTTrace;
      DoseResponseRegionType = HotColdRegionState.DefaultOnTime;

      Context.SelectedItemChanged += ContextOnSelectedItemChanged;

      Context.CurrentAnalysisChanging += OnCurrentAnalysisChanging;
      Context.CurrentAnalysisChanged += OnCurrentAnalysisChanged;

      runDraggingCoordinator.DraggingChanged += RunDraggingCoordinatorOnDraggingChanged;
    }

    /// <summary>
    /// With no current project it returns at once and skips the UI refresh as well.
    /// </summary>
    private void RegisterProject(bool register)
    {
      if (ProjectManager.CurrentProject == null)
      {
        return;
      }
      if (register)
      {
        ProjectManager.CurrentProject.Analyses.CollectionChanged += AnalysesOnCollectionChanged;
      }
      else
      {
        ProjectManager.CurrentProject.Analyses.CollectionChanged -= AnalysesOnCollectionChanged;
      }
      NotifyAnalysisRelatedUI();
    }

    public override string Name { get { return "Data Selection"; } }
    public ProjectTreeViewModel ProjectTree { get; private set; }
    public ApplicationContext Context { get; private set; }

    public IRunDraggingCoordinator RunDraggingCoordinator { get; private set; }

    #region UI things

    public bool HasDataToShow { get { return DataStorages.Count > 0; } }
    /// <summary>
    /// These three flags read CurrentProject.Analyses directly, so they need a current project
    /// whenever they are evaluated.
    /// </summary>
    public bool ShowAnalysisTree { get { return ProjectManager.CurrentProject.Analyses.Count > 0; } }
    public bool ShowNewAnalysisPane { get { return HasDataToShow && ProjectManager.CurrentProject.Analyses.Count == 0; } }
    /// <summary>
    /// True only for exactly one analysis with an empty MergeSets collection, e.g. a new project
    /// whose single analysis has no merge sets yet.
    /// </summary>
    public bool IsDefaultProject
    {
      get
      {
        return ProjectManager.CurrentProject.Analyses.Count == 1
               && ProjectManager.CurrentProject.Analyses.Any(analysis => analysis.MergeSets.Count == 0);
      }
    }

    /// <summary>
    /// Checks go from analysis to merge set to run to MST, so if several are set the first in that
    /// order names the label; with none set it falls back to "Remove".
    /// </summary>
    public string CurrentSelectedItemRemovalString
    {
      get
      {
        if (Context.SelectedAnalysis != null)
        {
          return "Remove Analysis-Set";
        }
        if (Context.SelectedMergeSet != null)
        {
          return "Remove Merge-Set";
        }
        if (Context.SelectedRun != null)
        {
          return "Remove Run";
        }
        if (Context.SelectedMST != null)
        {
          return "Remove MST";
        }
        return "Remove";
      }
    }

    private bool _IsDraggingRunWithNoCompatibleAnalysis;

    /// <summary>
    /// Set by RunDraggingCoordinatorOnDraggingChanged; a notification is raised only when the value
    /// really changes.
    /// </summary>
    public bool IsDraggingRunWithNoCompatibleAnalysis
    {
      get { return _IsDraggingRunWithNoCompatibleAnalysis; }
      set
      {
        if (_IsDraggingRunWithNoCompatibleAnalysis != value)
        {
          _IsDraggingRunWithNoCompatibleAnalysis = value;
          RaisePropertyChanged(() => IsDraggingRunWithNoCompatibleAnalysis);
        }
      }
    }

    private object _SelectedDataStorageItem;
    /// <summary>
    /// A new item is pushed to the context through OnSelectedDataStorageItemChanged, which raises
    /// SelectedItemChanged and comes back here via UpdateThumbnailSelectionFromContext. The
    /// inequality guard ends that round trip when the same thumbnail is set again.
    /// </summary>
    public object SelectedDataStorageItem
    {
      get { return _SelectedDataStorageItem; }
      set
      {
        if (_SelectedDataStorageItem != value)
        {
          _SelectedDataStorageItem = value;
          RaisePropertyChanged(() => SelectedDataStorageItem);
          OnSelectedDataStorageItemChanged();
        }
      }
    }

    #region Analysis Set

    public AnalysisModel CurrentAnalysis { get { return Context.CurrentAnalysis; } }

    private void OnCurrentAnalysisChanging(object sender, EventArgs eventArgs)
    {
      RegisterAnalysis(false);
    }

    private void OnCurrentAnalysisChanged(object sender, EventArgs eventArgs)
    {
      RegisterAnalysis(true);
    }

    /// <summary>
    /// Called with false before the current analysis changes and with true after, so the
    /// expert-mode handler stays attached only to the active analysis. A null analysis returns
    /// before any notification is raised.
    /// </summary>
    private void RegisterAnalysis(bool register)
    {
      if (CurrentAnalysis == null)
      {
        return;
      }
      if (register)
      {
        CurrentAnalysis.IsInExpertModeChanged += CurrentAnalysisOnIsInExpertModeChanged;
      }
      else
      {
        CurrentAnalysis.IsInExpertModeChanged -= CurrentAnalysisOnIsInExpertModeChanged;
      }
      RaisePropertyChanged(() => CurrentAnalysis);
      RaisePropertyChanged(() => IsInExpertMode);
      RaisePropertyChanged(() => ShowDoseResponseRegionTypes);
      AutoAppendRunsCommand.RaiseCanExecuteChanged();
    }

    #endregion Analysis Set

    #region Data selection

    public RangeObservableCollection<IDataStorageViewModel> DataStorages { get; private set; }
    public RangeObservableCollection<IRunDataSelectionViewModel> AllAvailableRuns { get; private set; }

    /// <summary>
    /// Lists every value of the enum for binding; ThumbnailDisplayTypesToString supplies labels
    /// only for its four named cases.
    /// </summary>
    public IEnumerable<ThumbnailDisplayType> ThumbnailDisplayTypes
    {
      get { return Enum.GetValues(typeof(ThumbnailDisplayType)).Cast<ThumbnailDisplayType>(); }
    }

    public DataStorageHierachy DataStorageHierachy { get; private set; }
    public ThumbnailDisplayType ThumbnailDisplayType
    {
      get { return _runContextCoordinator.ThumbnailDisplayType; }
      set { _runContextCoordinator.ThumbnailDisplayType = value; }
    }

    public bool IsBlocking
    {
      get { return _isBlocking; }
      set
      {
        if (_isBlocking != value)
        {
          _isBlocking = value;
          RaisePropertyChanged(() => IsBlocking);
        }
      }
    }

    /// <summary>
    /// Offers the single choice DefaultOnTime, the same value the constructor sets.
    /// </summary>
    public IEnumerable<HotColdRegionState> DoseResponseRegionTypes
    {
      get
      {
        return new List<HotColdRegionState> { HotColdRegionState.DefaultOnTime };
      }
    }

    public HotColdRegionState DoseResponseRegionType
    {
      get { return _runContextCoordinator.DataSelectionHotColdRegionType; }
      set { _runContextCoordinator.DataSelectionHotColdRegionType = value; }
    }

    /// <summary>
    /// Visible only in dose-response thumbnail mode with an analysis in expert mode.
    /// RunContextThumbnailDisplayTypeChanged, CurrentAnalysisOnIsInExpertModeChanged and
    /// RegisterAnalysis re-raise it.
    /// </summary>
    public bool ShowDoseResponseRegionTypes
    {
      get { return ThumbnailDisplayType == ThumbnailDisplayType.DoseResponse && IsInExpertMode; }
    }

    public bool IsInExpertMode { get { return CurrentAnalysis != null && CurrentAnalysis.IsInExpertMode; } }

    public DelegateCommand OpenDataFilesCommand { get; private set; }
    public DelegateCommand CreateNewMSTAnalysisCommand { get; private set; }
    public DelegateCommand CreateNewInitialFluorescenceAnalysisCommand { get; private set; }
    public DelegateCommand RemoveSelectedItemCommand { get; private set; }
    public DelegateCommand<IDataStorageViewModel> RemoveDataStorageCommand { get; private set; }
    public DelegateCommand RemoveAllDataStoragesCommand { get; private set; }
    public DelegateCommand AutoAppendRunsCommand { get; private set; }

    #endregion Data selection

    #endregion UI things

    #region public methods

    public ProjectManager<ProjectModel> ProjectManager
    {
      get { return _projectManager; }
    }

    /// <summary>
    /// Entries are lowercase with the leading dot, to match Path.GetExtension after ToLower. ".ntp"
    /// gets its own generator in OpenDataFile; the others share the generic one.
    /// </summary>
    public static readonly List<string> DataFileExtensions = new List<string> { ".ntp", ".ntc"

                                                                              , ".renletia", ".moc"};

    /// <summary>
    /// Files failing CanOpenFile, i.e. an unknown extension or a missing file, are skipped
    /// silently. The storage is added through an undoable command that leaves the project clean,
    /// and only then starts loading. DataStorageAdded has already hooked its loading flag by then,
    /// so auto-append can react to the loading state.
    /// </summary>
    private void OpenDataFile(string filePath)
    {
      if (!CanOpenFile(filePath))
      {
        return;
      }
      string filePathExtension = Path.GetExtension(filePath);
      if (string.IsNullOrEmpty(filePathExtension))
      {
        return;
      }
      filePathExtension = filePathExtension.ToLower();
      IDataStorageProvider dataStorageProvider;
      // E.g. "Run.NTP" lowercases to ".ntp" and uses NtpDataSelectionModelGenerator, while "a.moc"
      // falls to DataSelectionModelGenerator.
      if (filePathExtension == ".ntp")
      {
        dataStorageProvider = new NtpDataSelectionModelGenerator(filePath);
      }
      else if (DataFileExtensions.Contains(filePathExtension))
      {
        dataStorageProvider = new DataSelectionModelGenerator(filePath, filePath);
      }
      else
      {
        return;
      }
      var dataStorageVM = new DataStorageViewModel(dataStorageProvider, Path.GetFileName(filePath));
      CollectionChangeUndoableCommand<IDataStorageViewModel>.ExecuteAddToCollectionCommand(DataStorages, dataStorageVM,
                                                                                    makesDirty: false);
      dataStorageVM.LoadAsync();
    }

    /// <summary>
    /// All files of one call share one undo group, so a single undo removes the whole batch from
    /// the preview.
    /// </summary>
    public void OpenDataFiles(IEnumerable<string> filePaths)
    {
      using (UndoManager.Instance.StartGroupCommand("Files added to preview"))
      {
        filePaths.ForEach(OpenDataFile);
      }
    }

    /// <summary>
    /// The check ignores case and requires the file to exist. "X.NTC" passes when present, while a
    /// path without an extension such as "data" fails.
    /// </summary>
    public bool CanOpenFile(string filePath)
    {
      string filePathExtension = Path.GetExtension(filePath);
      if (string.IsNullOrEmpty(filePathExtension))
      {
        return false;
      }
      filePathExtension = filePathExtension.ToLower();
      if (DataFileExtensions.Contains(filePathExtension) && File.Exists(filePath))
      {
        return true;
      }
      return false;
    }

    #endregion public methods

    private void OpenDataFiles()
    {
      // With the four extensions this gives "Instrument Data Files |*.ntp;*.ntc;*.renletia;*.moc".
      string dialogFilter = "Instrument Data Files |*" + string.Join(";*", DataFileExtensions);
      // When no paths come back, OpenDataFiles is not called and no undo group is started.
      string[] filePaths = _ioService.OpenMultipleFileDialog(null, dialogFilter);
      if (filePaths.Length > 0)
      {
        OpenDataFiles(filePaths);
      }
    }

    /// <summary>
    /// Runs are matched by GetUniqueContentId rather than by reference, since the project run and a
    /// thumbnail's model need not be the same object. If no thumbnail matches, the current
    /// thumbnail selection is left unchanged.
    /// </summary>
    private void UpdateThumbnailSelectionFromContext()
    {
      var projectRun = Context.SelectedRun;
      if (projectRun == null)
      {
        return;
      }
      var correspondingRunVM =
          AllAvailableRuns
          .OfType<RunDataSelectionViewModel>()
          .FirstOrDefault(runVM => runVM.Model.GetUniqueContentId() == projectRun.GetUniqueContentId());
      if (correspondingRunVM != null)
      {
        SelectedDataStorageItem = correspondingRunVM;
      }
    }

    /// <summary>
    /// Non-run items such as storages or experiments leave the context untouched. For a run
    /// thumbnail, the matching run inside a merge set of the current analysis is preferred, so the
    /// project tree selects that entry. Otherwise the thumbnail's own model is selected.
    /// </summary>
    private void OnSelectedDataStorageItemChanged()
    {
      var selectedDataStorageRunVM = SelectedDataStorageItem as RunDataSelectionViewModel;
      if (selectedDataStorageRunVM == null)
      {
        return;
      }
      RunModel correspondingRun = null;
      if (Context.CurrentAnalysis != null)
      {
        correspondingRun =
            Context.CurrentAnalysis.MergeSets.SelectMany(mergeSet => mergeSet.Runs)
            .FirstOrDefault(run => run.GetUniqueContentId() == selectedDataStorageRunVM.Model.GetUniqueContentId());
      }
      if (correspondingRun != null)
      {
        Context.SelectedItem = correspondingRun;
      }
      else
      {
        Context.SelectedItem = selectedDataStorageRunVM.Model;
      }
    }

    /// <summary>
    /// Besides refreshing flags and commands, this creates one experiment helper per storage, kept
    /// in _experimentHelpers, so experiments arriving later also reach AllAvailableRuns.
    /// Experiments already present are passed to ExperimentAdded directly.
    /// </summary>
    private void DataStorageAdded(IDataStorageViewModel dataStorage)
    {
      RaisePropertyChanged(() => HasDataToShow);
      RaisePropertyChanged(() => ShowNewAnalysisPane);
      AutoAppendRunsCommand.RaiseCanExecuteChanged();
      RemoveAllDataStoragesCommand.RaiseCanExecuteChanged();
      dataStorage.IsLoadingChanged += DataStorageOnIsLoadingChanged;

      var experimentHelper = NotifyCollectionChangedHelper<IExperimentViewModel>.Create(dataStorage.Experiments,
        experiment => ExperimentAdded(experiment),
        experiment => ExperimentRemoved(experiment));

      _experimentHelpers[dataStorage] = experimentHelper;
      dataStorage.Experiments.ForEach(ExperimentAdded);
    }

    /// <summary>
    /// Reverses DataStorageAdded: the storage's runs leave AllAvailableRuns and are disposed, and
    /// its helper is disposed and dropped. The dictionary indexer throws KeyNotFoundException for a
    /// storage that never went through DataStorageAdded.
    /// </summary>
    private void DataStorageRemoved(IDataStorageViewModel dataStorage)
    {
      dataStorage.Experiments.ForEach(ExperimentRemoved);
      _experimentHelpers[dataStorage].Dispose();
      dataStorage.IsLoadingChanged -= DataStorageOnIsLoadingChanged;
      _experimentHelpers.Remove(dataStorage);

      RaisePropertyChanged(() => HasDataToShow);
      RaisePropertyChanged(() => ShowNewAnalysisPane);
      AutoAppendRunsCommand.RaiseCanExecuteChanged();
      RemoveAllDataStoragesCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Each run receives the shared coordinator before joining AllAvailableRuns, so its thumbnail
    /// follows the current display settings.
    /// </summary>
    private void ExperimentAdded(IExperimentViewModel experiment)
    {
      experiment.Runs.ForEach(run => run.RunContext = _runContextCoordinator);
      AllAvailableRuns.Add(experiment.Runs);
    }

    /// <summary>
    /// Runs are taken out of the list before being disposed, so the list never holds a disposed
    /// run.
    /// </summary>
    private void ExperimentRemoved(IExperimentViewModel experiment)
    {
      AllAvailableRuns.Remove(experiment.Runs);
      experiment.Runs.ForEach(run => run.Dispose());
    }

    private void AnalysesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
    {
      NotifyAnalysisRelatedUI();
    }

    private void RunContextThumbnailDisplayTypeChanged(object sender, EventArgs eventArgs)
    {
      RaisePropertyChanged(() => ThumbnailDisplayType);
      RaisePropertyChanged(() => ShowDoseResponseRegionTypes);
    }

    /// <summary>
    /// One entry per storage in DataStorages, created in DataStorageAdded and removed in
    /// DataStorageRemoved.
    /// </summary>
    private readonly Dictionary<IDataStorageViewModel, NotifyCollectionChangedHelper<IExperimentViewModel>> _experimentHelpers
      = new Dictionary<IDataStorageViewModel, NotifyCollectionChangedHelper<IExperimentViewModel>>();

    #region Implementation details

    #region methods - creation, filling etc.

    /// <summary>
    /// Adding the analysis and selecting it share one undo group, so one undo removes the analysis
    /// and restores the earlier selection. If the project tree already shows a node for the new
    /// model, that node then enters name editing; this step is outside the undo group.
    /// </summary>
    public AnalysisModel CreateAndInitializeNewAnalysis(AnalysisSetMode analysisSetMode)
    {
      var newModel = new AnalysisModel(analysisSetMode);

      using (UndoManager.Instance.StartGroupCommand("Create New Analysis"))
      {
        CollectionChangeUndoableCommand<AnalysisModel>.ExecuteAddToCollectionCommand(ProjectManager.CurrentProject.Analyses,
                                                                               newModel, makesDirty: true);
        var changeApplicationSelection = new ChangeApplicationSelectionCommand(Context, newModel);
        UndoManager.Instance.AddCommandAndExecute(changeApplicationSelection);
      }

      var analysisTreeVM =
        ProjectTree.Analyses.FirstOrDefault(treeAnalysis => treeAnalysis.Model == newModel);
      if (analysisTreeVM != null)
      {
        analysisTreeVM.IsEditingNameInView = EditingNameWorkflowStep.EditingInDataSelectionView;
      }

      return newModel;
    }

    #endregion methods - creation, filling etc.

    #region methods - commands

    #region methods - RemoveCurrentSelectedItem

    /// <summary>
    /// Enabled only for a selection within the context that is not an MST;
    /// RemoveCurrentSelectedItem covers analyses, merge sets and runs.
    /// </summary>
    private bool CanRemoveCurrentSelectedItem()
    {
      return Context.SelectedItem != null
             && Context.SelectedMST == null
             && Context.IsSelectionInContext;
    }

    /// <summary>
    /// In each case the selection first moves to a sibling or the parent, and then the item is
    /// removed. Both commands sit in one undo group, so undo restores the item and the selection
    /// together.
    /// </summary>
    private void RemoveCurrentSelectedItem()
    {
      using (UndoManager.Instance.StartGroupCommand())
      {
        // ReSharper disable ImplicitlyCapturedClosure
        if (Context.SelectedAnalysis != null)
        {
          var analysisToRemove = Context.SelectedAnalysis;
          // The target is the first remaining analysis, or null when the one being removed was the
          // only analysis.
          var analysisToSelectAfterwards =
            ProjectManager.CurrentProject.Analyses
              .Except(new[] {analysisToRemove})
              .FirstOrDefault();
          IUndoableCommand changeApplicationSelection = new ChangeApplicationSelectionCommand(Context, analysisToSelectAfterwards);
          UndoManager.Instance.AddCommandAndExecute(changeApplicationSelection);
          CollectionChangeUndoableCommand<AnalysisModel>.ExecuteRemoveFromCollectionCommand(ProjectManager.CurrentProject.Analyses,
                                                                                             analysisToRemove, makesDirty : true);
        }
        else if (Context.SelectedMergeSet != null)
        {
          var mergeSetToRemove = Context.SelectedMergeSet;
          // Reads MergeSets of the current analysis, so the selected merge set is expected to
          // belong to it. If it was the only merge set, the analysis itself becomes the selection.
          var changeApplicationSelectionTarget =
            (IProjectItemModel) Context.CurrentAnalysis.MergeSets
                                       .FirstOrDefault(mergeSet => mergeSet != mergeSetToRemove) ?? Context.CurrentAnalysis;
          ChangeApplicationSelectionCommand changeApplicationSelection = new ChangeApplicationSelectionCommand(Context, changeApplicationSelectionTarget);
          UndoManager.Instance.AddCommandAndExecute(changeApplicationSelection);
          CollectionChangeUndoableCommand<MergeSetModel>.ExecuteRemoveFromCollectionCommand(
            Context.CurrentAnalysis.MergeSets, mergeSetToRemove, makesDirty: true);
        }
        else if (Context.SelectedRun != null)
        {
          var runToRemove = Context.SelectedRun;
          // Same pattern one level down: another run of the current merge set, else the merge set
          // itself. The run is then taken out of the merge set by the append-or-remove command,
          // with false passed for removal.
          var changeApplicationSelectionTarget =
            (IProjectItemModel)Context.CurrentMergeSet.Runs
                                      .FirstOrDefault(run => run != runToRemove) ?? Context.CurrentMergeSet;
          ChangeApplicationSelectionCommand changeApplicationSelection = new ChangeApplicationSelectionCommand(Context, changeApplicationSelectionTarget);
          UndoManager.Instance.AddCommandAndExecute(changeApplicationSelection);
          var addOrRemoveRun = new AppendOrRemoveRunToMergeSetUndoableCommand(
            Context.CurrentMergeSet, runToRemove, false);
          UndoManager.Instance.AddCommandAndExecute(addOrRemoveRun);
        }
      }
      // ReSharper restore ImplicitlyCapturedClosure
    }

    #endregion methods - RemoveCurrentSelectedItem

    #region RemoveDataStorage

    /// <summary>
    /// A null argument throws ArgumentNullException, and a storage not in DataStorages is ignored.
    /// The found index is handed to the remove-at command together with the storage.
    /// </summary>
    private void RemoveDataStorage(IDataStorageViewModel dataStorageToBeRemoved)
    {
      if (dataStorageToBeRemoved == null)
      {
        throw new ArgumentNullException("dataStorageToBeRemoved");
      }
      int dataStorageIndex = DataStorages.IndexOf(dataStorageToBeRemoved);
      if (dataStorageIndex < 0)
      {
        return;
      }
      CollectionChangeUndoableCommand<IDataStorageViewModel>.ExecuteRemoveAtFromListCommand(DataStorages, dataStorageToBeRemoved,
                                                                                      dataStorageIndex, makesDirty: true);
    }

    /// <summary>
    /// Unlike opening files, both removals mark the project dirty.
    /// </summary>
    private void RemoveAllDataStorages()
    {
      CollectionChangeUndoableCommand<IDataStorageViewModel>.ExecuteClearCollectionCommand(DataStorages, makesDirty: true);
    }

    #endregion RemoveDataStorage

    #endregion methods - commands

    /// <summary>
    /// Refreshes the remove command and the panes that depend on whether the project has analyses.
    /// </summary>
    private void NotifyAnalysisRelatedUI()
    {
      RemoveSelectedItemCommand.RaiseCanExecuteChanged();
      RaisePropertyChanged(() => ShowAnalysisTree);
      RaisePropertyChanged(() => ShowNewAnalysisPane);
    }

    /// <summary>
    /// A selection change alters the removal label and whether removal is allowed, and it moves the
    /// thumbnail highlight to the matching run.
    /// </summary>
    private void ContextOnSelectedItemChanged(object sender, EventArgs eventArgs)
    {
      RaisePropertyChanged(() => CurrentSelectedItemRemovalString);
      RemoveSelectedItemCommand.RaiseCanExecuteChanged();
      UpdateThumbnailSelectionFromContext();
    }

    /// <summary>
    /// When dragging stops, the flag resets. While a run is dragged, the flag is true only if no
    /// analysis accepts it; with zero analyses All returns true, so it is set. Dragging a non-run
    /// item leaves the flag as it was.
    /// </summary>
    private void RunDraggingCoordinatorOnDraggingChanged(object sender, EventArgs eventArgs)
    {
      if (!RunDraggingCoordinator.IsDragging)
      {
        IsDraggingRunWithNoCompatibleAnalysis = false;
        return;
      }
      var draggedRun = RunDraggingCoordinator.DraggedProjectItemModel as RunModel;
      if (draggedRun != null)
      {
        IsDraggingRunWithNoCompatibleAnalysis = ProjectManager.CurrentProject.Analyses.All(analysis => !analysis.CanAppendRun(draggedRun));
      }
    }

    private void CurrentAnalysisOnIsInExpertModeChanged(object sender, EventArgs e)
    {
      RaisePropertyChanged(() => IsInExpertMode);
      RaisePropertyChanged(() => ShowDoseResponseRegionTypes);
    }

    /// <summary>
    /// Requires a current analysis and at least one storage with none still loading.
    /// DataStorageOnIsLoadingChanged, DataStorageAdded, DataStorageRemoved and RegisterAnalysis
    /// re-evaluate it.
    /// </summary>
    private bool CanAutoAppendRuns()
    {
      if (Context.CurrentAnalysis != null && DataStorages.Count > 0)
      {
        return !DataStorages.Any(dataStorageVM => dataStorageVM.IsLoading);
      }
      return false;
    }

    private bool CanRemoveAllDataStorages()
    {
      return DataStorages.Count > 0;
    }

    /// <summary>
    /// Runs are collected and merge sets built on a worker thread. The sets are then added in one
    /// undoable range command and the analysis reselected, all inside one undo group and the
    /// zoom-extent postponer's task context. IsBlocking is raised for the duration.
    /// </summary>
    private async void AutoAppendRuns()
    {
      if (CurrentAnalysis == null)
      {
        throw new InvalidOperationException("Can't auto-append runs when no current analysis selected");
      }
      using (_zoomExtentPostponerContext.StartTaskContext())
      {
        using (UndoManager.Instance.StartGroupCommand("Auto-Append runs"))
        {
          IsBlocking = true;
          // Captured before the await, so the merge sets go to the analysis that was current when
          // the command started.
          var analysis = CurrentAnalysis;
          var newMergeSets = await Task.Run(() =>
          {
            // NOTE: Workaround for the same run may be presented in a diffrent clones.
            var runVMs = DataStorages.SelectMany(dataStorage => dataStorage.Experiments)
                                .SelectMany(experiment => experiment.Runs)
                                .OfType<RunDataSelectionViewModel>()
                                .Distinct(new RunDataSelectionEqualityComparer())
                                .ToList();
            // Runs come from every storage and experiment; the comparer drops clones of the same
            // run, so each is checked for compatibility only once.
            var compatibleRuns = CurrentAnalysis.CanAppendRuns(runVMs.Select(runVM => runVM.Model)).ToList();
            var selectedCompatibleRuns = runVMs.Where(runVM => compatibleRuns.Contains(runVM.Model)).ToList();
            var createdMergeSets = new List<MergeSetModel>(selectedCompatibleRuns.Count);
            // Colors already used by the analysis's merge sets are passed to AppendToNewMergetSet,
            // and each new set's color is added in turn. With two existing sets, the first new set
            // sees two colors and the second sees three.
            var setColors = analysis.MergeSets.Select(mergeSet => mergeSet.Color).ToList();
            foreach (var runVM in selectedCompatibleRuns)
            {
              var mergeSet = runVM.AppendToNewMergetSet(setColors);
              setColors.Add(mergeSet.Color);
              createdMergeSets.Add(mergeSet);
            }
            return createdMergeSets;
          });
          // With no compatible runs, nothing is added and the selection stays as it is.
          if (newMergeSets.Count > 0)
          {
            RangeObservableCollectionChangedUndoableCommands<MergeSetModel>.ExecuteAddRangeToCollectionCommand(analysis.MergeSets, newMergeSets, makesDirty: true);
            UndoManager.Instance.AddCommandAndExecute(new ChangeApplicationSelectionCommand(Context, CurrentAnalysis));
          }
        }
        // Reset after the undo group closes but still inside the postponer context.
        IsBlocking = false;
      }
    }

    private void DataStorageOnIsLoadingChanged(object sender, EventArgs eventArgs)
    {
      AutoAppendRunsCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Maps the four display types to UI labels; any other value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string ThumbnailDisplayTypesToString(ThumbnailDisplayType displayType)
    {
      switch (displayType)
      {
          case ThumbnailDisplayType.MSTTrace:
          return "MST Trace";
          case ThumbnailDisplayType.DoseResponse:
          return "MST Dose Response";
          case ThumbnailDisplayType.CapillaryShape:
          return "Capillary Shape";
          case ThumbnailDisplayType.InitialFluorescence:
          return "Initial Fluorescence";
      }
      throw new ArgumentOutOfRangeException("displayType");
    }

    /// <summary>
    /// Command handler for the MST button; the returned model is not needed here.
    /// </summary>
    private void CreateAndInitializeNewMSTAnalysis()
    {
      CreateAndInitializeNewAnalysis(AnalysisSetMode.MST);
    }

    private void CreateAndInitializeNewInitialFluorescenceAnalysis()
    {
      CreateAndInitializeNewAnalysis(AnalysisSetMode.InitialFluorescence);
    }

    #endregion Implementation details


    #region Private things

    private readonly NotifyCollectionChangedHelper<IDataStorageViewModel> _dataStorageHelper;
    /// <summary>
    /// Shared by every run view model through ExperimentAdded; it holds the thumbnail display type
    /// and region type that the properties above forward to.
    /// </summary>
    private readonly RunContextCoordinator _runContextCoordinator;
    private readonly IIOService _ioService;

    private readonly ProjectManager<ProjectModel> _projectManager;
    private readonly ITaskPosponerUser _zoomExtentPostponerContext;
    /// <summary>
    /// Backing field for IsBlocking, set while AutoAppendRuns awaits its background work.
    /// </summary>
    private bool _isBlocking;

    #endregion Private things
  }
}
