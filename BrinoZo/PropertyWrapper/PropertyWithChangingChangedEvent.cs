/*
 * Wraps a property wrapper and adds a ValueChanging event that reports the value held before each
 * change, followed by ValueChanged. It subscribes to the inner wrapper only while either event has
 * handlers, guarded by one lock. While ValueChanging has handlers, Value returns a cached copy
 * instead of reading the inner wrapper. Both events pass on the inner sender.
 */
using System;

namespace BrinoZo.PropertyWrapper
{
    public class PropertyWithChangingChangedEvent<T> : IReadOnlyPropertyWrapper<T>, IValueChangedTrigger
    {
        private readonly IReadOnlyPropertyWrapper<T> _propertyWithChangedEvent;

        private readonly object _eventLock = new object();

        /// <summary>
        /// This is a snapshot of the inner value, taken when a ValueChanging handler is added and
        /// after each change. It is the "before" value of the next ValueChanging.
        /// </summary>
        private T _previousValue;

        public PropertyWithChangingChangedEvent(IReadOnlyPropertyWrapper<T> propertyWithChangedEvent)
        {
            _propertyWithChangedEvent = propertyWithChangedEvent;
        }

        public T Value
        {
            get
            {
                // Without ValueChanging handlers the cache may be stale, so the inner value is
                // read. Inside a ValueChanging handler this still returns the old value, because
                // the cache is refreshed only after that event.
                if (_valueChanging == null)
                {
                    return _propertyWithChangedEvent.Value;
                }
                else
                {
                    return _previousValue;
                }
            }
        }

        public event EventHandler ValueChanged
        {
            add
            {
                lock (_eventLock)
                {
                    // The inner wrapper is hooked once, when the first handler of either event
                    // arrives, and unhooked only when both lists are empty.
                    if (_valueChanged == null && _valueChanging == null)
                    {
                        _propertyWithChangedEvent.ValueChanged += ValueChangedTriggerOnValueChanged;
                    }
                    _valueChanged += value;
                }
            }
            remove
            {
                lock (_eventLock)
                {
                    _valueChanged -= value;

                    if (_valueChanged == null && _valueChanging == null)
                    {
                        _propertyWithChangedEvent.ValueChanged -= ValueChangedTriggerOnValueChanged;
                    }
                }
            }
        }

        private event EventHandler _valueChanged;

        protected virtual void OnValueChanged(object originalSender)
        {
            var handler = _valueChanged;
            if (handler != null) handler(originalSender, EventArgs.Empty);
        }

        /// <summary>
        /// The order matters. ValueChanging must see the cache before it is overwritten, and
        /// ValueChanged runs afterwards so Value returns the new value. If the inner value goes
        /// from 3 to 7, ValueChanging gets 3, the cache becomes 7, and ValueChanged handlers read
        /// 7.
        /// </summary>
        private void ValueChangedTriggerOnValueChanged(object sender, EventArgs eventArgs)
        {
            OnValueChanging(sender);
            _previousValue = _propertyWithChangedEvent.Value;
            OnValueChanged(sender);
        }

        public delegate void ValueChangingEventHandler(object sender, ValueChangingEventArgs<T> args);

        private event ValueChangingEventHandler _valueChanging;

        public event ValueChangingEventHandler ValueChanging
        {
            add
            {
                lock (_eventLock)
                {
                    if (_valueChanged == null && _valueChanging == null)
                    {
                        _propertyWithChangedEvent.ValueChanged += ValueChangedTriggerOnValueChanged;
                    }
                    // The cache is refreshed on every add, so a new handler's first ValueChanging
                    // reports the value current when it subscribed.
                    _previousValue = _propertyWithChangedEvent.Value;
                    _valueChanging += value;
                }
            }
            remove
            {
                lock (_eventLock)
                {
                    _valueChanging -= value;

                    if (_valueChanged == null && _valueChanging == null)
                    {
                        _propertyWithChangedEvent.ValueChanged -= ValueChangedTriggerOnValueChanged;
                    }
                }
            }
        }

        protected virtual void OnValueChanging(object originalSender)
        {
            var handler = _valueChanging;
            if (handler != null) handler(originalSender, new ValueChangingEventArgs<T>(_previousValue));
        }
    }

    /// <summary>
    /// Carries the cached value from before the change.
    /// </summary>
    public class ValueChangingEventArgs<T> : EventArgs
    {
        public ValueChangingEventArgs(T valueBeforeChange)
        {
            ValueBeforeChange = valueBeforeChange;
        }

        public T ValueBeforeChange { get; private set; }
    }
}
