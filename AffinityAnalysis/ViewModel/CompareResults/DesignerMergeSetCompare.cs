/*
 * Supplies merge-set compare view models filled with fixed sample values and named in sequence
 * through a static factory. Only the name, visibility, highlight and the two numeric properties
 * get values; AdditionalHeader, CurrentFitEquationModel and FitParameters stay null. Each numeric
 * property raises its own change event only when an assignment differs from the stored value.
 */
using System;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model.Fitting;
using BrinoZo;

namespace AffinityAnalysis.ViewModel.CompareResults
{
    public class DesignerMergeSetCompare : IMergeSetCompareViewModel
    {
        /// <summary>
        /// Shared by all instances and read before it is incremented in GenerateFakeMergeSet, so
        /// names run "Merge Set 0", "Merge Set 1", and so on.
        /// </summary>
        private static int _MergeSetCompareIndex;
        private double _Bananas;
        private double _SlippedPeople;

        public DesignerMergeSetCompare(string name)
        {
            Name = name;
            IsVisible = true;
            IsHighlighted = false;
            // These assignments raise change events, but no handler can be attached yet.
            Bananas = 33;
            SlippedPeople = 3;
        }

        public string Name { get; private set; }

        public bool IsVisible { get; set; }

        public bool IsHighlighted { get; set; }

        public string AdditionalHeader { get; private set; }

        public FitEquationType CurrentFitEquationType { get; set; }

        public FitEquationBaseModel CurrentFitEquationModel { get; private set; }

        public RangeObservableCollection<FitParameterViewModel> FitParameters { get; private set; }

        // ReSharper disable once InconsistentNaming
        public event EventHandler BananasChanged;

        public double Bananas
        {
            get { return _Bananas; }
            set
            {
                // Exact comparison: assigning 33 again raises nothing, while 33.0001 raises
                // BananasChanged.
                if (_Bananas != value)
                {
                    _Bananas = value;
                    OnBananasChanged();
                }
            }
        }

        protected virtual void OnBananasChanged()
        {
            var handler = BananasChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        // ReSharper disable once InconsistentNaming
        public event EventHandler SlippedPeopleChanged;

        public double SlippedPeople
        {
            get { return _SlippedPeople; }
            set
            {
                if (_SlippedPeople != value)
                {
                    _SlippedPeople = value;
                    OnSlippedPeopleChanged();
                }
            }
        }

        protected virtual void OnSlippedPeopleChanged()
        {
            var handler = SlippedPeopleChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public static IMergeSetCompareViewModel GenerateFakeMergeSet()
        {
            return new DesignerMergeSetCompare("Merge Set " + _MergeSetCompareIndex++);
        }
    }
}
