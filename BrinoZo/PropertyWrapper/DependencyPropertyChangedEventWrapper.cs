/*
 * Turns change notifications of one dependency property on one object into a plain ValueChanged
 * event. The first subscriber causes the DependencyPropertyDescriptor to be looked up and hooked
 * with AddValueChanged. When the last subscriber leaves, the hook is removed and the descriptor
 * dropped, so the object holds no handler from here while nobody listens. Handlers get the
 * dependency object as sender.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace BrinoZo.PropertyWrapper
{
    public class DependencyPropertyChangedEventWrapper : IValueChangedTrigger
    {
        private readonly DependencyObject _dependencyObject;
        private readonly DependencyProperty _dependencyProperty;

        /// <summary>
        /// A non-null value means the descriptor hook is active.
        /// </summary>
        private DependencyPropertyDescriptor _dependencyPropertyDescriptor;

        public DependencyPropertyChangedEventWrapper(DependencyObject dependencyObject, DependencyProperty dependencyProperty)
        {
            _dependencyObject = dependencyObject;
            _dependencyProperty = dependencyProperty;
        }

        private event EventHandler _valueChanged;

        public event EventHandler ValueChanged
        {
            add
            {
                // Only the first subscriber creates the hook. Later ones just join the delegate
                // list.
                if (_dependencyPropertyDescriptor == null)
                {
                    _dependencyPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(_dependencyProperty, _dependencyProperty.OwnerType);
                    _dependencyPropertyDescriptor.AddValueChanged(_dependencyObject, DependencyPropertyChanged);
                }
                _valueChanged += value;
            }
            remove
            {
                _valueChanged -= value;
                // This only runs after the last handler is gone. Removing one of several handlers
                // leaves the hook in place.
                if (_valueChanged == null)
                {
                    _dependencyPropertyDescriptor.RemoveValueChanged(_dependencyObject, DependencyPropertyChanged);
                    _dependencyPropertyDescriptor = null;
                }
            }
        }

        protected virtual void OnValueChanged()
        {
            var handler = _valueChanged;
            if (handler != null) handler(_dependencyObject, EventArgs.Empty);
        }

        private void DependencyPropertyChanged(object sender, EventArgs eventArgs)
        {
            OnValueChanged();
        }
    }
}
