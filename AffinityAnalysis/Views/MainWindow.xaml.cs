/*
 * Code-behind for the main window. It routes Undo and Redo to an UndoManager and sends WPF binding
 * errors and animation warnings to an ErrorManager through trace listeners. It also freezes every
 * SciChartSurface in the window while the data selection view model is blocking. When IsBlocking
 * turns true, each surface is suspended and an action that disposes those suspenders is registered
 * with a child task postponer. The context from StartTaskContext is kept in
 * _updateSuspenderContext, and it is disposed when IsBlocking turns false.
 */
using AffinityAnalysis.ViewModel;
using DORTELIN.XControls;
using BrinoZo.UndoRedo;
using LanbeLix.Alerts;
using SciChart.Charting.Visuals;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AffinityAnalysis.Framework;
using SciChart.Core.Framework;

namespace AffinityAnalysis.Views
{
    public partial class MainWindow
    {
        #region Fields

        private BindingErrorTraceListener _BindingErrorListener; 
        private AnimationWarningsTraceListener _AnimationWarningListener; 
        private IDisposable _updateSuspenderContext;

        #endregion

        #region Constructors
        public MainWindow()
        {
            // Handlers are attached before InitializeComponent, so they are in place before any
            // XAML-defined content is built.
            Loaded += OnLoaded;
            // The view model cancels the close and shuts the application down once the project is closed.
            Closing += (sender, args) => ViewModel.ClosingCommand.ExecuteAsync(args);
            Closed += OnClosed;

            InitializeComponent();
            
            // Resolved once here and captured by both command bindings below.
            UndoManager _undoManager = GlobalFactory.Instance.Resolve<UndoManager>();

            CommandBinding undoCommand = new CommandBinding(ApplicationCommands.Undo,
                (sender, args) =>
                {
                    _undoManager.UndoLastCommand();
                },
                (sender, args) =>
                {
                    args.CanExecute = _undoManager.CanUndo;
                });

            // The binding is registered for the whole class, so it serves this window type
            // wherever the Undo command is raised inside it. CanExecute follows CanUndo, which
            // disables the command when there is nothing to undo.
            CommandManager.RegisterClassCommandBinding(GetType(), undoCommand);

            CommandBinding redoCommand = new CommandBinding(ApplicationCommands.Redo,
                (sender, args) =>
                {
                    _undoManager.RedoLastCommand();
                },
                (sender, args) =>
                {
                    args.CanExecute = _undoManager.CanRedo;
                });
            // Redo follows the same pattern, enabled only while CanRedo is true.
            CommandManager.RegisterClassCommandBinding(GetType(), redoCommand);
        }

        #endregion

        #region ViewModel

        /// <summary>
        /// Casts DataContext. It returns null before DataContext is set and throws if DataContext
        /// is another type.
        /// </summary>
        public MainWindowViewModel ViewModel
        {
            get { return (MainWindowViewModel)DataContext; }
        }

        #endregion

        #region Trace

        public void SetListenersTrace()
        {
            // Uses no extra trace output options.
            SetListenersTrace(TraceOptions.None);
        }

        /// <summary>
        /// Each listener is created and added to its trace source only on the first call. Later
        /// calls just reset the switch levels and output options, so calling this repeatedly adds
        /// no duplicate listeners. Binding traces are filtered to errors and animation traces to
        /// warnings.
        /// </summary>
        public void SetListenersTrace(TraceOptions options)
        {
            ErrorManager manager = GlobalFactory.Instance.Resolve<ErrorManager>();

            if (_BindingErrorListener == null )
            {
                _BindingErrorListener = new BindingErrorTraceListener(manager);
                PresentationTraceSources.DataBindingSource.Listeners.Add(_BindingErrorListener);
            }

            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
            _BindingErrorListener.TraceOutputOptions = options;

            if (_AnimationWarningListener == null)
            {
                _AnimationWarningListener = new AnimationWarningsTraceListener(manager);
                PresentationTraceSources.AnimationSource.Listeners.Add(_AnimationWarningListener);
            }

            PresentationTraceSources.AnimationSource.Switch.Level = SourceLevels.Warning;
            _AnimationWarningListener.TraceOutputOptions = options;
        }

        /// <summary>
        /// Detaches only the binding-error listener and nulls it, so a later SetListenersTrace
        /// builds a fresh one. The animation listener stays registered.
        /// </summary>
        public void CloseTrace()
        {
            if (_BindingErrorListener == null)
            {
               return;
            }

            _BindingErrorListener.Flush();
            _BindingErrorListener.Close();
            PresentationTraceSources.DataBindingSource.Listeners.Remove(_BindingErrorListener);
            _BindingErrorListener = null;
        }

        #endregion

        /// <summary>
        /// Subscribes once the window has loaded, when ViewModel and its DataSelectionViewModel are
        /// expected to be available.
        /// </summary>
        void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var floatingWindow = (RawInspectionFloatingWindow)Resources["RawInspectionFloatingWindow"];
            ViewModel.DataSelectionViewModel.PropertyChanged += DataSelectionViewModelOnPropertyChanged;
        }

        private void DataSelectionViewModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "IsBlocking")
            {
                if (ViewModel.DataSelectionViewModel.IsBlocking)
                {
                    // A child of the view model's postponer context holds the resume work until
                    // the blocking task ends.
                    var suspendUpdatesPostponer = ViewModel.TaskPostponerContext.CreateChild();
                    // ToList runs the Select at once. Without it the lazy query would suspend no
                    // surface until the registered action enumerated it.
                    var suspendables = FindVisualChildren<SciChartSurface>(this)
                        .Select(surface => surface.SuspendUpdates()).ToList();

                    // The registered action disposes every suspender, which lets the surfaces
                    // redraw.
                    suspendUpdatesPostponer.RegisterAction(() =>
                    {
                        suspendables.ForEach(suspendable =>
                        {
                            suspendable.Dispose();
                            suspendUpdatesPostponer.Dispose();
                        });
                    });

                    // Kept so the false branch can end the context started here.
                    _updateSuspenderContext = suspendUpdatesPostponer.StartTaskContext();

                }   
                else
                    _updateSuspenderContext.Dispose();
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first and lazily, returning each match before its own
        /// descendants. Matches nested inside a match are also returned, so for Window &gt; Grid
        /// &gt; SciChartSurface A &gt; SciChartSurface B it yields A, then B. A null root yields
        /// nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    // The `is T` test is already false for null; the null check only makes that
                    // explicit.
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Closing this window ends the whole application.
        /// </summary>
        void OnClosed(object sender, EventArgs eventArgs)
        {
            Application.Current.Shutdown();
        }
    }
}
