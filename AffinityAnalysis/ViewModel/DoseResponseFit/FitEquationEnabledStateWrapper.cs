/*
 * Exposes, as a read-only boolean wrapper, whether a fit equation model's current equation type is
 * in a shared observable collection of enabled types. The helper created in the constructor is
 * handed the same callback twice and reports the affected type. ValueChanged fires only when that
 * type matches the model's current type, so changes to other types are ignored. Dispose detaches
 * the helper from the collection.
 */
using System;
using System.Collections.ObjectModel;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model.Fitting;
using BrinoZo;
using BrinoZo.PropertyWrapper;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public class FitEquationEnabledStateWrapper : IReadOnlyPropertyWrapper<bool>
    {
        private readonly FitEquationBaseModel _fitEquationModel;
        private readonly ReadOnlyObservableCollection<FitEquationType> _enabledFitEquationTypes;
        private readonly NotifyCollectionChangedHelper<FitEquationType> _collectionChangedHelper;

        public event EventHandler ValueChanged;

        public FitEquationEnabledStateWrapper(FitEquationBaseModel fitEquationModel, ReadOnlyObservableCollection<FitEquationType> enabledFitEquationTypes)
        {
            _fitEquationModel = fitEquationModel;
            _enabledFitEquationTypes = enabledFitEquationTypes;
            _collectionChangedHelper = NotifyCollectionChangedHelper<FitEquationType>.Create(enabledFitEquationTypes, OnEnabledTypesChanged, OnEnabledTypesChanged);
        }

        public bool Value
        {
            get
            {
                // Computed on every read, so it reflects the model's current type even though this
                // class raises no event when that type itself changes.
                return _enabledFitEquationTypes.Contains(CurrentFitEquationType);
            }
        }

        protected virtual void OnValueChanged()
        {
            var handler = ValueChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void OnEnabledTypesChanged(FitEquationType fitEquationTypeEnabledStateChanged)
        {
            if (fitEquationTypeEnabledStateChanged == CurrentFitEquationType)
            {
                OnValueChanged();
            }
        }

        public void Dispose()
        {
            _collectionChangedHelper.Dispose();
        }

        public FitEquationType CurrentFitEquationType
        {
            get
            {
                return _fitEquationModel.FitEquationType;
            }
        }
    }
}
