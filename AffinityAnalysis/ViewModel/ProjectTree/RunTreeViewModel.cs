/*
 * Presents one run in the project tree. RunTreeViewModel reads its captions, file name, local
 * start time and measurement values from the wrapped RunModel each time they are requested. It
 * builds its child MST nodes once at construction. It re-raises the model's color changes as its
 * own and unsubscribes in Dispose. DesignerRunTree implements the same interface for design-time
 * use: it holds its values in auto-properties set in its constructor and has no model subscription
 * to release.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Media;
using LanveRo.Model;
using System.Globalization;
using System.IO;
using System;
using PririVik.Renletia.DataModel.Types;
using LanbeLix;

namespace AffinityAnalysis.ViewModel.ProjectTree
{
    public class RunTreeViewModel : IRunTreeViewModel, IDisposable
    {
        public RunTreeViewModel(RunModel model)
        {
            this.Model = model;
            // The children are a snapshot: MST models added to or removed from the run afterwards
            // are not reflected in this list.
            this.MSTs = new List<IMSTTreeViewModel>(this.Model.MSTModels.Select(mstModel => new MSTTreeViewModel(mstModel)));
            IsExpanded = false;
            // The model now holds a reference to this view model until Dispose removes the
            // handler.
            this.Model.ColorChanged += this.ModelOnColorChanged;
        }

        public RunModel Model { get; private set; }

        public string Name
        {
            get
            {
                return this.Model.Caption;
            }
        }

        public string FileSubHeader
        {
            get
            {
                // Only the last path segment is kept, e.g. "C:\data\run1.dat" becomes "run1.dat".
                return Path.GetFileName(this.Model.RawDataOrigin);
            }
        }

        public DateTime TimeStamp
        {
            // ToLocalTime treats an Unspecified kind as UTC and leaves a Local kind unchanged.
            get { return this.Model.UtcStarted.ToLocalTime(); }
        }

        public event EventHandler ColorChanged;
        
        public Color Color
        {
            get { return this.Model.Color; }
            // The setter raises nothing itself; ColorChanged reaches listeners only through the
            // model's own event and ModelOnColorChanged.
            set { this.Model.Color = value; }
        }

        protected virtual void OnColorChanged()
        {
            var handler = ColorChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #region SubHeaders

        public double ExcitationPower
        {
            get { return this.Model.ExcitationPower; }
        }

        public string MSTPower
        {
            get { return MSTPowerConverter.FormattedMSTPower(Model.MstPower, "F"); }
        }

        public double TemperatureMeasured
        {
            get { return this.Model.TemperatureMeasured; }
        }

        public double TemperatureSetpoint
        {
            get { return this.Model.TemperatureSetpoint; }
        }

        public string AdditionalHeader { get; set; }

        public List<IMSTTreeViewModel> MSTs { get; private set; }

        #endregion

        #region Event handlers

        private void ModelOnColorChanged(object sender, EventArgs eventArgs)
        {
            // Forwards the notification with this view model, not the model, as sender.
            OnColorChanged();
        }

        #endregion

        public bool IsExpanded
        {
            get { return _IsExpanded; }
            // IsExpandedChanged fires only when the value actually flips.
            set
            {
                if (_IsExpanded != value)
                {
                    _IsExpanded = value;
                    OnIsExpandedChanged();
                }
            }
        }

        public event EventHandler IsExpandedChanged;

        protected virtual void OnIsExpandedChanged()
        {
            var handler = IsExpandedChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #region IDispose

        public void Dispose()
        {
            // Removes the only subscription this class makes, releasing the model's reference to
            // it.
            this.Model.ColorChanged -= this.ModelOnColorChanged;
        }

        #endregion

        private bool _IsExpanded;
    }
}

namespace AffinityAnalysis.ViewModel.ProjectTree
{
    /// <summary>
    /// This class is used exclusively as a designer view model. It has no meaning in the production code
    /// </summary>
    public class DesignerRunTree : IRunTreeViewModel, IDisposable
    {
        /// <summary>
        /// Excitation power 50, MST power 10, temperature 50.0, stamped with the current local
        /// time.
        /// </summary>
        public static IRunTreeViewModel GenerateFakeRun()
        {
            return new DesignerRunTree(50, 10, 50.0, DateTime.Now);
        }

        public DesignerRunTree(int excitationPower, double mstPower, double temperature, DateTime timeStamp)
        {
            Color = Colors.CornflowerBlue;
            MarkerShape = (MarkerShape)MarkerShape.MarkerShapes.Teu;
            ExcitationPower = excitationPower;
            MSTPower = MSTPowerConverter.FormattedMSTPower(mstPower, "F");
            TemperatureSetpoint = temperature;
            // The measured value is offset from the setpoint, e.g. 50.0 gives 50.1762534.
            TemperatureMeasured = temperature + 0.1762534;
            TimeStamp = timeStamp;
            // Five MST nodes. The first three get true, false and null for their inclusion flag,
            // and the last two are left as constructed.
            MSTs = new List<IMSTTreeViewModel>(Enumerable.Range(0, 5).Select(i => new DesignerMSTTree()));
            MSTs[0].IncludedInAnalysisBoolean = true;
            MSTs[1].IncludedInAnalysisBoolean = false;
            MSTs[2].IncludedInAnalysisBoolean = null;
            // Assigned through the field, so no IsIncludedChanged event is raised during
            // construction.
            _isIncluded = true;
        }

        #region Header

        public string Name
        {
            get { return Model.Caption; }
        }

        public string FileSubHeader
        {
            get { return Path.GetFileName(Model.RawDataOrigin); }
        }

        /// <summary>
        /// Built as "&lt;finished time&gt;, &lt;target&gt;&lt;concentration&gt; &lt;ligands&gt;".
        /// With a valid concentration and TargetCaption "ABC", the target part is "Target:ABC="
        /// plus the pretty value. Distinct ligand captions "L1", "L1", "L2" join to "L1;L2" and
        /// give "Ligand:L1;L2". With an invalid concentration, the target and concentration parts
        /// are empty.
        /// </summary>
        public string SubHeaderText
        {
            get
            {
                var concentrationText = string.Empty;
                var targetText = string.Empty;
                if (Model.TargetConcentration.IsValid)
                {
                    concentrationText = "=" + Model.TargetConcentration.PrettyValueAndUnit;
                    targetText = Model.TargetCaption;
                    if (string.IsNullOrWhiteSpace(targetText)) targetText = "Target";
                    // A caption that is blank or exactly "Target" (case-sensitive) is shown as
                    // "Target" without a prefix.
                    if (!targetText.Equals("Target")) targetText = "Target:" + targetText;
                }
                var ligandCaptions = string.Join(";", Model.MSTModels.Select(mstM => mstM.LigandCaption).Distinct().ToArray());
                if (string.IsNullOrWhiteSpace(ligandCaptions)) ligandCaptions = "Ligand";
                // An empty join, or a single distinct caption equal to "Ligand", drops the ligand
                // part entirely.
                if (ligandCaptions.Equals("Ligand")) ligandCaptions = string.Empty;
                else ligandCaptions = "Ligand:" + ligandCaptions;
                return Model.UtcFinished.ToString(CultureInfo.InvariantCulture) + ", " + string.Format(CultureInfo.InvariantCulture, "{0}{1} {2}", targetText, concentrationText, ligandCaptions);
            }
        }

        public Color Color { get; set; }

        public MarkerShape MarkerShape { get; set; }

        public string AdditionalHeader { get; private set; }

        #endregion

        #region SubHeader

        public event EventHandler IsIncludedChanged;

        private bool _isIncluded;
        public bool IsIncluded
        {
            get
            {
                return _isIncluded;
            }
            set
            {
                // IsIncludedChanged fires only on an actual change of the flag.
                if (_isIncluded != value)
                {
                    _isIncluded = value;
                    OnIsIncludedChanged();
                }
            }
        }

        protected virtual void OnIsIncludedChanged()
        {
            var handler = IsIncludedChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public double ExcitationPower { get; private set; }
        /// <summary>
        /// Always false; this tree node never reports itself as selected.
        /// </summary>
        public bool IsSelected { get { return false; } }

        public string MSTPower { get; private set; }
        public double TemperatureMeasured { get; private set; }
        public double TemperatureSetpoint { get; private set; }

        public List<IMSTTreeViewModel> MSTs { get; private set; }

        #endregion

        public RunModel Model { get; private set; }
        public DateTime TimeStamp { get; private set; }
        public bool IsExpanded { get; set; }

        #region IDisposable

        /// <summary>
        /// Nothing to release, since this class subscribes to no events.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
