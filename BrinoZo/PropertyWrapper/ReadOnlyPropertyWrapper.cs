/*
 * Wraps one readable public property of an object. Value reads it by reflection on every access,
 * and ValueChanged relays an IValueChangedTrigger. Create chooses a PropertyChanged-based trigger
 * for INotifyPropertyChanged owners and a reflected <Name>Changed event otherwise. Every
 * constructor ends in the (owner, PropertyInfo, trigger) one, which checks for nulls and a public
 * getter.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace BrinoZo.PropertyWrapper
{
    public static class ReadOnlyPropertyWrapper
    {
        /// <summary>
        /// Create(() =&gt; vm.Title) reads Title from vm. It reacts to PropertyChanged("Title") if
        /// vm implements INotifyPropertyChanged, and otherwise needs a public TitleChanged event.
        /// </summary>
        public static IReadOnlyPropertyWrapper<T> Create<T>(Expression<Func<T>> propertyExpression)
        {
            object owner = ReflectionHelper.GetPropertyOwner(propertyExpression);
            var notifyPropertyChangedOwner = owner as INotifyPropertyChanged;
            if (notifyPropertyChangedOwner != null)
            {
                return new ReadOnlyPropertyWrapper<T>(notifyPropertyChangedOwner, propertyExpression);
            }
            return new ReadOnlyPropertyWrapper<T>(owner, propertyExpression);
        }
    }

    public class ReadOnlyPropertyWrapper<T> : IReadOnlyPropertyWrapper<T>
    {
        private readonly IValueChangedTrigger _valueChangedTrigger;

        public ReadOnlyPropertyWrapper(object propertyOwner, Expression<Func<T>> action)
            : this(propertyOwner, GetPropertyName(action))
        {
        }

        /// <summary>
        /// A missing public property or a missing &lt;Name&gt;Changed event throws
        /// ArgumentException.
        /// </summary>
        public ReadOnlyPropertyWrapper(object propertyOwner, string propertyName)
            : this(propertyOwner, GetPropertyInfo(propertyOwner, propertyName), PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(propertyOwner, propertyName))
        {
        }

        public ReadOnlyPropertyWrapper(object propertyOwner, PropertyInfo propertyInfo)
            : this(propertyOwner, propertyInfo, PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(propertyOwner, propertyInfo))
        {
        }

        public ReadOnlyPropertyWrapper(object propertyOwner, PropertyInfo propertyInfo, EventInfo eventInfo)
            : this(propertyOwner, propertyInfo, PropertyChangedEventWrapper.CreateChangedEventWrapper(propertyOwner, eventInfo))
        {
        }

        public ReadOnlyPropertyWrapper(INotifyPropertyChanged propertyOwner, Expression<Func<T>> action)
            : this(propertyOwner, GetPropertyName(action))
        {
        }

        /// <summary>
        /// Here the trigger filters PropertyChanged, so no &lt;Name&gt;Changed event is needed.
        /// </summary>
        public ReadOnlyPropertyWrapper(INotifyPropertyChanged propertyOwner, string propertyName)
            : this(propertyOwner, GetPropertyInfo(propertyOwner, propertyName), new NotifyPropertyChangedEventWrapper<T>(propertyOwner, propertyName))
        {
        }

        public ReadOnlyPropertyWrapper(INotifyPropertyChanged propertyOwner, PropertyInfo propertyInfo)
            : this(propertyOwner, propertyInfo, new NotifyPropertyChangedEventWrapper<T>(propertyOwner, propertyInfo.Name))
        {
        }

        /// <summary>
        /// Guards the check-then-subscribe pairs in ValueChanged, so a concurrent first add and
        /// last remove cannot hook the trigger twice.
        /// </summary>
        private readonly object _eventLock = new object();

        /// <summary>
        /// GetPropertyInfo only checks that the property exists, so a write-only property passes
        /// that lookup and fails here.
        /// </summary>
        public ReadOnlyPropertyWrapper(object propertyOwner, PropertyInfo propertyInfo, IValueChangedTrigger valueChangedTrigger)
        {
            if (propertyOwner == null)
            {
                throw new ArgumentNullException("propertyOwner");
            }
            if (propertyInfo == null)
            {
                throw new ArgumentNullException("propertyInfo");
            }
            if (valueChangedTrigger == null)
            {
                throw new ArgumentNullException("valueChangedTrigger");
            }

            PropertyOwner = propertyOwner;
            PropertyInfo = propertyInfo;
            _valueChangedTrigger = valueChangedTrigger;

            var ownerType = PropertyOwner.GetType();

            if (propertyInfo.GetGetMethod() == null)
            {
                throw new ArgumentException("Class \"" + ownerType.Name + "\" does not have a public property getter named \"" + propertyInfo.Name + "\"");
            }
        }

        public object PropertyOwner { get; private set; }
        public PropertyInfo PropertyInfo { get; private set; }

        public T Value
        {
            // There is no caching. The cast throws InvalidCastException when the value does not
            // unbox or convert by reference to T.
            get { return (T)PropertyInfo.GetValue(PropertyOwner); }
        }

        public event EventHandler ValueChanged
        {
            add
            {
                lock (_eventLock)
                {
                    if (_valueChanged == null)
                    {
                        _valueChangedTrigger.ValueChanged += ValueChangedTriggerOnValueChanged;
                    }
                    _valueChanged += value;
                }
            }
            remove
            {
                lock (_eventLock)
                {
                    _valueChanged -= value;
                    // Once the last handler leaves, the trigger is unhooked and the owner is no
                    // longer listened to.
                    if (_valueChanged == null)
                    {
                        _valueChangedTrigger.ValueChanged -= ValueChangedTriggerOnValueChanged;
                    }
                }
            }
        }

        private event EventHandler _valueChanged;

        protected virtual void OnValueChanged()
        {
            var handler = _valueChanged;
            // The sender is this wrapper, not the owner or the trigger's sender.
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void ValueChangedTriggerOnValueChanged(object sender, EventArgs eventArgs)
        {
            OnValueChanged();
        }

        protected virtual void ValidatePropertyInfo(PropertyInfo propertyInfo)
        {
            var ownerType = PropertyOwner.GetType();

            if (propertyInfo.GetGetMethod() == null)
            {
                throw new ArgumentException("Class \"" + ownerType.Name + "\" does not have a public property getter named \"" + propertyInfo.Name + "\"");
            }
            if (propertyInfo.GetSetMethod() == null)
            {
                throw new ArgumentException("Class \"" + ownerType.Name + "\" does not have a public property setter named \"" + propertyInfo.Name + "\"");
            }
        }

        private static PropertyInfo GetPropertyInfo(object owner, string propertyName)
        {
            var ownerType = owner.GetType();

            // Only public instance properties are found, so a static or non-public property is
            // reported as missing.
            var propertyInfo = ownerType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);

            if (propertyInfo == null)
            {
                throw new ArgumentException("Class \"" + ownerType.Name + "\" does not have a property named \"" + propertyName + "\"");
            }

            return propertyInfo;
        }

        private static string GetPropertyName(Expression<Func<T>> action)
        {
            // The body must be a plain member access. For an int property read as Func<object>,
            // the boxing wraps it in a UnaryExpression and the cast throws.
            return ((MemberExpression)action.Body).Member.Name;
        }
    }
}
