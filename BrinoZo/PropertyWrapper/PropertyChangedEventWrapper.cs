/*
 * Adapts a CLR event found by reflection into IValueChangedTrigger. ValueChanged subscriptions go
 * straight to that event on the owner, or to no instance for a static event. The factories find
 * the event by a given name or by the property name plus "Changed", so property Foo maps to event
 * FooChanged. The event's delegate type must accept an EventHandler, since handlers are attached
 * directly.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace BrinoZo.PropertyWrapper
{
    public class PropertyChangedEventWrapper : IValueChangedTrigger
    {
        private readonly EventInfo _eventInfo;

        /// <summary>
        /// The lambda body must be a member access such as () =&gt; vm.Foo. Only the member name is
        /// used, and propertyOwner supplies the instance.
        /// </summary>
        public static PropertyChangedEventWrapper CreateChangedEventWrapperForProperty<T>(object propertyOwner, Expression<Func<T>> action)
        {
            return CreateChangedEventWrapperForProperty(propertyOwner, GetPropertyName(action));
        }

        public static PropertyChangedEventWrapper CreateChangedEventWrapperForProperty(object propertyOwner, string propertyName)
        {
            return CreateChangedEventWrapper(propertyOwner, GetEventInfo(propertyOwner, propertyName + "Changed"));
        }

        public static PropertyChangedEventWrapper CreateChangedEventWrapperForProperty(object propertyOwner, PropertyInfo propertyInfo)
        {
            return CreateChangedEventWrapper(propertyOwner, GetEventInfo(propertyOwner, propertyInfo.Name + "Changed"));
        }

        public static PropertyChangedEventWrapper CreateChangedEventWrapperForEvent(object propertyOwner, string eventName)
        {
            return CreateChangedEventWrapper(propertyOwner, GetEventInfo(propertyOwner, eventName));
        }

        public static PropertyChangedEventWrapper CreateChangedEventWrapperForStaticEvent<T>(string eventName)
        {
            // The null owner is accepted because the constructor checks that the event found is
            // static.
            return CreateChangedEventWrapper(null, GetEventInfo<T>(eventName));
        }

        public static PropertyChangedEventWrapper CreateChangedEventWrapperForStaticEvent(Type ownerType, string eventName)
        {
            return CreateChangedEventWrapper(null, GetEventInfo(ownerType, eventName));
        }

        public static PropertyChangedEventWrapper CreateChangedEventWrapper(object eventOwner, EventInfo eventInfo)
        {
            return new PropertyChangedEventWrapper(eventOwner, eventInfo);
        }

        private PropertyChangedEventWrapper(object eventOwner, EventInfo eventInfo)
        {
            if (eventInfo == null)
            {
                throw new ArgumentNullException("eventInfo");
            }
            // An instance event needs a target for AddEventHandler, so a missing owner is rejected
            // here rather than at first subscription.
            if (eventOwner == null && !IsEventStatic(eventInfo))
            {
                throw new ArgumentNullException("eventOwner", "No event owner given on a non-static event");
            }

            EventOwner = eventOwner;
            _eventInfo = eventInfo;
        }

        public object EventOwner { get; private set; }

        public event EventHandler ValueChanged
        {
            // There is no local handler list. Every add and remove goes to the target event, so
            // this wrapper holds no subscriptions itself.
            add { _eventInfo.AddEventHandler(EventOwner, value); }
            remove { _eventInfo.RemoveEventHandler(EventOwner, value); }
        }

        public static EventInfo GetEventInfo(object owner, string eventName)
        {
            // This uses the owner's runtime type, so events declared on a derived class are found.
            return GetEventInfo(owner.GetType(), eventName);
        }

        public static EventInfo GetEventInfo<T>(string eventName)
        {
            return GetEventInfo(typeof(T), eventName);
        }

        public static EventInfo GetEventInfo(Type ownerType, string eventName)
        {
            // Only public events, instance or static, are found. A non-public event yields null
            // and the exception below.
            var eventInfo = ownerType.GetEvent(eventName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);

            if (eventInfo == null)
            {
                throw new ArgumentException("Class \"" + ownerType.Name + "\" does not have a event named \"" + eventName + "\"");
            }

            return eventInfo;
        }

        /// <summary>
        /// An event counts as static when its add accessor is static.
        /// </summary>
        public static bool IsEventStatic(EventInfo eventInfo)
        {
            // The add-method is never null
            return eventInfo.GetAddMethod().IsStatic;
        }

        /// <summary>
        /// The cast throws InvalidCastException when the body is not a member access. () =&gt;
        /// vm.Foo.Length gives "Length", but () =&gt; vm.GetFoo() throws.
        /// </summary>
        public static string GetPropertyName<T>(Expression<Func<T>> action)
        {
            return ((MemberExpression)action.Body).Member.Name;
        }
    }
}
