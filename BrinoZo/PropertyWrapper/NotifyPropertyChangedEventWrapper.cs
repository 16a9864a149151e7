/*
 * Narrows an INotifyPropertyChanged source down to one property. It listens to PropertyChanged
 * only while ValueChanged has subscribers. It raises ValueChanged, with itself as sender, when an
 * event names the stored property. The expression constructor takes that name from a lambda such
 * as () => owner.Name.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace BrinoZo.PropertyWrapper
{
    public class NotifyPropertyChangedEventWrapper<T> : IValueChangedTrigger
    {
        private readonly INotifyPropertyChanged _propertyOwner;
        private readonly string _propertyName;
        public NotifyPropertyChangedEventWrapper(INotifyPropertyChanged propertyOwner, string propertyName)
        {
            // The owner is checked here because the event accessors use it without checks. The
            // property name is not checked against the owner's type.
            if (propertyOwner == null)
            {
                throw new ArgumentNullException("propertyOwner");
            }
            _propertyOwner = propertyOwner;
            _propertyName = propertyName;
        }

        public NotifyPropertyChangedEventWrapper(INotifyPropertyChanged propertyOwner, Expression<Func<T>> action)
            : this(propertyOwner, PropertyWrapper<T>.GetPropertyName(action))
        {
        }

        public event EventHandler _valueChanged;

        public event EventHandler ValueChanged
        {
            add
            {
                // An empty list before the add means this is the first handler, so the owner is
                // hooked exactly once.
                if (_valueChanged == null)
                {
                    _propertyOwner.PropertyChanged += PropertyOwnerOnPropertyChanged;
                }
                _valueChanged += value;
            }
            remove
            {
                _valueChanged -= value;
                if (_valueChanged == null)
                {
                    _propertyOwner.PropertyChanged -= PropertyOwnerOnPropertyChanged;
                }
            }
        }

        protected virtual void OnValueChanged()
        {
            var handler = _valueChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void PropertyOwnerOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // This is an ordinal string match. A PropertyChanged with a null or empty name, often
            // meant as "all properties", raises nothing unless the stored name is the same.
            if (propertyChangedEventArgs.PropertyName == _propertyName)
            {
                OnValueChanged();
            }
        }
    }
}
