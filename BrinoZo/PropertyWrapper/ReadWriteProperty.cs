/*
 * An in-memory IPropertyWrapper that keeps its value in a field. It raises ValueChanged, with
 * itself as sender, only when a set changes the value by object.Equals.
 */
using System;

namespace BrinoZo.PropertyWrapper
{
    public class ReadWriteProperty<T> : IPropertyWrapper<T>
    {
        private T _value;

        public ReadWriteProperty()
        {
            // The value equals the field's initial default, so nothing is raised, and no handler
            // can be attached during construction anyway.
            Value = default(T);
        }

        public ReadWriteProperty(T value)
        {
            Value = value;
        }

        public event EventHandler ValueChanged;

        protected virtual void OnValueChanged()
        {
            var handler = ValueChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public T Value
        {
            get { return _value; }
            set
            {
                if (!Equals(_value, value))
                {
                    _value = value;
                    OnValueChanged();
                }
            }
        }
    }
}
