/*
 * Exposes a bool made by applying a predicate to another wrapper's value. ValueChanged is raised
 * only when that bool flips. The subscription to the source is made in the constructor and held
 * for the source's lifetime.
 */
using System;

namespace BrinoZo.PropertyWrapper
{
    public class PredicatePropertyWrapper<T> : IReadOnlyPropertyWrapper<bool>, IValueChangedTrigger
    {
        private readonly IReadOnlyPropertyWrapper<T> _propertyWrapper;
        private readonly Func<T, bool> _predicate;

        private bool _value;

        public PredicatePropertyWrapper(IReadOnlyPropertyWrapper<T> propertyWrapper, Func<T, bool> predicate)
        {
            _predicate = predicate;
            _propertyWrapper = propertyWrapper;
            _propertyWrapper.ValueChanged += (sender, args) => UpdateValue();
            // This sets the initial value. The field starts false, so a predicate true at
            // construction raises ValueChanged here, before any handler can be attached. For
            // example, a source value of 5 with x => x > 3 gives true.
            UpdateValue();
        }

        public bool Value
        {
            get { return _value; }
            private set
            {
                // If the source changes but the predicate result stays the same, nothing is
                // raised.
                if (_value != value)
                {
                    _value = value;
                    OnValueChanged();
                }
            }
        }

        public event EventHandler ValueChanged;

        private void OnValueChanged()
        {
            var handler = ValueChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void UpdateValue()
        {
            Value = _predicate(_propertyWrapper.Value);
        }
    }
}
