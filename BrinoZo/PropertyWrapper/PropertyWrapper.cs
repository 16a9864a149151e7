/*
 * The read-write counterpart of ReadOnlyPropertyWrapper. Create picks PropertyChanged filtering
 * for INotifyPropertyChanged owners and a reflected <Name>Changed event otherwise. Every
 * constructor ends in the (owner, PropertyInfo, trigger) one, where the base checks owner, info
 * and getter and this class then requires a public setter. Writes go through reflection, and
 * ValueChanged fires only if the owner's own notification does.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace BrinoZo.PropertyWrapper
{
    public static class PropertyWrapper
    {
        public static IPropertyWrapper<T> Create<T>(Expression<Func<T>> propertyExpression)
        {
            object owner = ReflectionHelper.GetPropertyOwner(propertyExpression);
            // The as-test checks the runtime type of the returned owner. Since owner is typed
            // object, overload resolution alone would pick the object overloads.
            var notifyPropertyChangedOwner = owner as INotifyPropertyChanged;
            if (notifyPropertyChangedOwner != null)
            {
                return new PropertyWrapper<T>(notifyPropertyChangedOwner, propertyExpression);
            }
            return new PropertyWrapper<T>(owner, propertyExpression);
        }
    }

    public class PropertyWrapper<T> : ReadOnlyPropertyWrapper<T>, IPropertyWrapper<T>
    {
        public PropertyWrapper(object propertyOwner, Expression<Func<T>> action)
            : this(propertyOwner, GetPropertyName(action))
        {
        }

        /// <summary>
        /// The property is looked up first and then its event. A missing public event named
        /// propertyName plus "Changed" throws ArgumentException.
        /// </summary>
        public PropertyWrapper(object propertyOwner, string propertyName)
            : this(propertyOwner, GetPropertyInfo(propertyOwner, propertyName), PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(propertyOwner, propertyName))
        {
        }

        public PropertyWrapper(object propertyOwner, PropertyInfo propertyInfo)
            : this(propertyOwner, propertyInfo, PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(propertyOwner, propertyInfo))
        {
        }

        /// <summary>
        /// Any event can be supplied here, and it need not follow the Changed naming.
        /// </summary>
        public PropertyWrapper(object propertyOwner, PropertyInfo propertyInfo, EventInfo eventInfo)
            : this(propertyOwner, propertyInfo, PropertyChangedEventWrapper.CreateChangedEventWrapper(propertyOwner, eventInfo))
        {
        }

        public PropertyWrapper(INotifyPropertyChanged propertyOwner, Expression<Func<T>> action)
            : this(propertyOwner, GetPropertyName(action))
        {
        }

        public PropertyWrapper(INotifyPropertyChanged propertyOwner, string propertyName)
            : this(propertyOwner, GetPropertyInfo(propertyOwner, propertyName), new NotifyPropertyChangedEventWrapper<T>(propertyOwner, propertyName))
        {
        }

        public PropertyWrapper(INotifyPropertyChanged propertyOwner, PropertyInfo propertyInfo)
            : this(propertyOwner, propertyInfo, new NotifyPropertyChangedEventWrapper<T>(propertyOwner, propertyInfo.Name))
        {
        }

        public PropertyWrapper(object propertyOwner, PropertyInfo propertyInfo, IValueChangedTrigger valueChangedTrigger)
            : base(propertyOwner, propertyInfo, valueChangedTrigger)
        {
            // The base constructor has already thrown on a null owner, so GetType cannot see null
            // here. The setter is checked here because callers passing a PropertyInfo skip
            // GetPropertyInfo.
            var ownerType = propertyOwner.GetType();

            if (propertyInfo.GetSetMethod() == null)
            {
                throw new ArgumentException("Class \"" + ownerType.Name + "\" does not have a public property setter named \"" + propertyInfo.Name + "\"");
            }
        }

        /// <summary>
        /// Getter and setter are checked up front, so the name-based constructors fail before any
        /// trigger is built.
        /// </summary>
        private static PropertyInfo GetPropertyInfo(object owner, string propertyName)
        {
            var ownerType = owner.GetType();

            var propertyInfo = ownerType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (propertyInfo == null)
            {
                throw new ArgumentException("Class \"" + ownerType.Name + "\" does not have a property named \"" + propertyName + "\"");
            }
            if (propertyInfo.GetGetMethod() == null)
            {
                throw new ArgumentException("Class \"" + ownerType.Name + "\" does not have a public property getter named \"" + propertyName + "\"");
            }
            if (propertyInfo.GetSetMethod() == null)
            {
                throw new ArgumentException("Class \"" + ownerType.Name + "\" does not have a public property setter named \"" + propertyName + "\"");
            }

            return propertyInfo;
        }

        new public static string GetPropertyName(Expression<Func<T>> action)
        {
            return ((MemberExpression)action.Body).Member.Name;
        }

        new public T Value
        {
            get { return base.Value; }
            // This is a plain reflective write with no equality check. Any notification comes from
            // the owner through the trigger, not from this setter.
            set { PropertyInfo.SetValue(PropertyOwner, value); }
        }
    }
}
