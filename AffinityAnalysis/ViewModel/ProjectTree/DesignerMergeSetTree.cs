/*
 * Design-time sample data for a merge-set node in the project tree. The static
 * GenerateFakeMergetSet names each set from a shared counter and adds fake runs one at a time
 * through AppendRun, and each addition raises SubHeaderTextChanged. Runs are exposed only through
 * a read-only wrapper over the internal collection. The dragging flags come from the run count,
 * not from any drag in progress. Model stays null, so the subheader is empty.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Media;
using AffinityAnalysis.ViewModel.DataSelection;
using LanveRo.Model;
using BrinoZo;
using LanbeLix;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;

namespace AffinityAnalysis.ViewModel.ProjectTree
{
    public class DesignerMergeSetTree : IMergeSetTreeViewModel, IDisposable
    {
        private readonly ObservableCollection<IRunTreeViewModel> _runs = new ObservableCollection<IRunTreeViewModel>();
        private readonly ReadOnlyObservableCollection<IRunTreeViewModel> _runsReadOnly;
        /// <summary>
        /// Backing field for IsEditingNameInView; the setter raises IsEditingNameInViewChanged only
        /// when the value actually changes.
        /// </summary>
        private EditingNameWorkflowStep _IsEditingNameInView;

        public DelegateCommand<EditingNameWorkflowStep> NameEditingRequestCommand { get; private set; }

        public DesignerMergeSetTree(string name)
        {
            Name = name;
            Color = Colors.Green;
            MarkerShape = (MarkerShape)MarkerShape.MarkerShapes.Tsu;
            IsExpanded = true;

            // Replaces the collection from the field initializer. The read-only wrapper must be
            // created after this line so it wraps the collection that AppendRun fills.
            _runs = new RangeObservableCollection<IRunTreeViewModel>();
            _runsReadOnly = new ReadOnlyObservableCollection<IRunTreeViewModel>(_runs);
        }

        public string RunDraggingIncompatibilityReason
        {
            get; private set;
        }

        public ReadOnlyObservableCollection<IRunTreeViewModel> Runs
        {
            get
            {
                return _runsReadOnly;
            }
        }
        public string Name { get; set; }
        public Color Color { get; set; }
        public MarkerShape MarkerShape { get; set; }
        public string AdditionalHeader { get; set; }
        public event EventHandler SubHeaderTextChanged;
        public String SubHeaderText
        {
            get
            {
                // With no model there is nothing to describe, so the designer subheader reads as
                // an empty string.
                if (Model == null) return string.Empty;
                string subHeader = String.Format(CultureInfo.InvariantCulture, "MST: {0}  Exc: {1:F0}%",
                                     MSTPowerConverter.FormattedMSTPower(Model.MstPower, "F0"), Model.ExcitationPower);
                // NaN means no setpoint, so the temperature part is added only when one is set; a
                // setpoint of 25.0 appends " T=25°C".
                if (!double.IsNaN(Model.TemperatureSetpoint)) {
                    subHeader += string.Format(CultureInfo.InvariantCulture, " T={0:F0}°C", Model.TemperatureSetpoint);
                }
                return subHeader;
            }
        }

        /// <summary>
        /// Raises the SubHeaderTextChanged event.
        /// </summary>
        protected virtual void OnSubHeaderChanged()
        {
            var handler = SubHeaderTextChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler IsEditingNameInViewChanged;

        public EditingNameWorkflowStep IsEditingNameInView
        {
            get
            {
                return _IsEditingNameInView;
            }
            set
            {
                if (_IsEditingNameInView != value)
                {
                    _IsEditingNameInView = value;
                    OnIsEditingNameInViewChanged();
                }
            }
        }

        /// <summary>
        /// Raises the IsEditingNameChanged event.
        /// </summary>
        protected virtual void OnIsEditingNameInViewChanged()
        {
            var handler = IsEditingNameInViewChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        public MergeSetModel Model { get; private set; }


        /// <summary>
        /// Identification of the run model : created for the designer !
        /// </summary>
        public bool IsDraggingCompatibleRun
        {
            get
            {
                // Exactly one run makes the node show as an incompatible drop target. Zero runs,
                // or two or more, show it as compatible, so this flag and
                // IsDraggingIncompatibleRun are always opposites.
                return !(Runs.Count == 1);
            }
        }

        public bool IsDraggingIncompatibleRun
        {
            get
            {
                return (Runs.Count == 1);
            }
        }

        public bool AppendRun(IRunTreeViewModel candidateRun)
        {
            _runs.Add(candidateRun);
            OnSubHeaderChanged();
            return true;
        }

        public bool IsExpanded { get; set; }

        public DelegateCommand OpenColorPickerCommand { get; private set; }

        /// <summary>
        /// Shared by every instance, so successive calls produce "Merge Set 0", "Merge Set 1" and
        /// so on.
        /// </summary>
        private static int _MergeSetIndex = 0;

        public static IMergeSetTreeViewModel GenerateFakeMergetSet(int nbRun)
        {
            // A value of zero or less for nbRun skips the loop and returns an empty merge set.
            DesignerMergeSetTree designerMergeSetTree = new DesignerMergeSetTree("Merge Set " + _MergeSetIndex++);
            for (int i = 0; i < nbRun; i++)
                designerMergeSetTree.AppendRun(DesignerRunTree.GenerateFakeRun());
            return designerMergeSetTree;
        }

        /// <summary>
        /// Holds no subscriptions or resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
