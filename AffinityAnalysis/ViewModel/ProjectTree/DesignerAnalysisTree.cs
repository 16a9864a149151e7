/*
 * Supplies fixed sample data for the analysis node of the project tree, implementing the same
 * interface as the live view model but with no model, drag context or undo behind it.
 * GenerateFakeAnalysis builds a named instance and fills its private merge-set collection, which
 * the constructor has already exposed through the read-only MergeSets property. Most properties
 * are plain auto-properties that raise no change notification; only IsEditingNameInView raises an
 * event when its value changes.
 */
using System.Collections.Generic;
using MO.AffinityAnalysis.Framework.KDA;
using BrinoZo;
using System;
using System.Collections.ObjectModel;
using LanveRo.Model;
using BrinoZo.Collections;
using LanbeLix.DragDrop;

namespace AffinityAnalysis.ViewModel.ProjectTree {
    public class DesignerAnalysisTree : ObservableObject, IAnalysisTreeViewModel {
        /// <summary>
        /// Sets only the name, the current local time, the header text and the expanded state; the
        /// commands, Model and expert mode keep their defaults of null or false.
        /// </summary>
        public DesignerAnalysisTree(string name) {
            Name = name;
            TimeStamp = DateTime.Now;
            // The _mergeSets field initializer has already run before this body, so the read-only
            // wrapper is never built over null.
            MergeSets = _mergeSets.ToReadOnly();
            AdditionalHeader = "Test Drop Zone";
            IsExpanded = true;
        }

        /// <summary>
        /// The shared counter is read and then incremented, so the first call yields "Analysis 0",
        /// the next "Analysis 1", and so on for the life of the process.
        /// </summary>
        public static DesignerAnalysisTree GenerateFakeAnalysis() {
            var result = new DesignerAnalysisTree("Analysis " + _AnalysisIndex++);
            // Items go into the private backing collection because MergeSets is read-only to
            // callers; two merge sets are added, built from the indexes 1 and 2.
            var mergeSets = result._mergeSets;
            mergeSets.Add(DesignerMergeSetTree.GenerateFakeMergetSet(1));
            mergeSets.Add(DesignerMergeSetTree.GenerateFakeMergetSet(2));
            return result;
        }

        #region public attributes
        public string Name {
            get;
            set;
        }

        /// <summary>
        /// The analysis creation date-time
        /// </summary>
        public DateTime TimeStamp {
            get;
            private set;
        }

        /// <summary>
        /// Never assigned in this class, so it stays null.
        /// </summary>
        public AnalysisModel Model {
            get;
            private set;
        }

        public string AdditionalHeader {
            get;
            set;
        }

        /// <summary>
        /// Will always be false.
        /// </summary>
        public bool IsDraggingCompatibleRun => false;

        /// <summary>
        /// Will always be false.
        /// </summary>
        public bool IsDraggingIncompatibleRun => false;

        /// <summary>
        /// Will always be null;
        /// </summary>
        public string RunDraggingIncompatibilityReason {
            // The private setter is never called in this class, so the value stays null as the
            // summary says.
            get;
            private set;
        }

        /// <summary>
        /// Merge sets within this analysis
        /// </summary>
        public ReadOnlyObservableCollection<IMergeSetTreeViewModel> MergeSets {
            get;
            private set;
        }

        public bool IsExpanded {
            get;
            set;
        }

        public bool IsInExpertMode {
            get;
            private set;
        }

        public DelegateCommand<bool> SetExpertModeCommand {
            get;
            private set;
        }

        /// <summary>
        /// Tracks state of the in-place name editor.
        /// Stepping down doesn't achieve it because the when the editor looses
        /// focus the textbox change the content again.
        /// Therefore this property lets the control change the state properly. Usefull for the designer.
        /// </summary>
        public DelegateCommand<EditingNameWorkflowStep> NameEditingRequestCommand {
            get;
            private set;
        }

        public IDragDropCommand DragDropMergeSetCommand {
            get;
            private set;
        }

        public TargetKdValueDefinition CurrentTargetValueDefinition {
            get;
            set;
        }

        public IList<TargetKdValueDefinition> AvailableTargetValueDefinitions {
            get;
        } = new List<TargetKdValueDefinition>();

        /// <summary>
        /// Neither mode command is ever assigned, so both stay null, as do the expert-mode,
        /// name-editing and drag-drop commands above with their uncalled private setters.
        /// </summary>
        public DelegateCommand ChangeAnalysisModeToMSTCommand {
            get;
        }

        public DelegateCommand ChangeAnalysisModeToIniFluoCommand {
            get;
        }

        public event EventHandler IsEditingNameInViewChanged;
        private EditingNameWorkflowStep _IsEditingNameInView;
        public EditingNameWorkflowStep IsEditingNameInView {
            get {
                return _IsEditingNameInView;
            }
            set {
                if(_IsEditingNameInView != value) {
                    _IsEditingNameInView = value;
                    OnIsEditingNameInViewChanged();
                }
            }
        }
        protected virtual void OnIsEditingNameInViewChanged() {
            EventHandler handler = IsEditingNameInViewChanged;
            if(handler != null) handler(this, EventArgs.Empty);
        }
        #endregion
        
        #region private attribute(s)
        /// <summary>
        /// Static, so the numbering continues across every instance that GenerateFakeAnalysis
        /// creates.
        /// </summary>
        private static int _AnalysisIndex;
        private readonly RangeObservableCollection<IMergeSetTreeViewModel> _mergeSets = new RangeObservableCollection<IMergeSetTreeViewModel>();
        #endregion
    }
}
