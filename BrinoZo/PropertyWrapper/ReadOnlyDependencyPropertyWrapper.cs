/*
 * Reads a dependency property of one DependencyObject as a typed value and raises ValueChanged
 * when it changes. The descriptor hook made with AddValueChanged is created on the first
 * subscription and removed with the last. Handlers get the dependency object as sender.
 */
using System;
using System.Linq.Expressions;
using System.Windows;

namespace BrinoZo.PropertyWrapper
{
    public class ReadOnlyDependencyPropertyWrapper<T> : IReadOnlyPropertyWrapper<T>
    {
        private readonly DependencyObject _dependencyObject;
        private readonly DependencyProperty _dependencyProperty;
        private System.ComponentModel.DependencyPropertyDescriptor _dependencyPropertyDescriptor;

        public ReadOnlyDependencyPropertyWrapper(DependencyObject dependencyObject, DependencyProperty depndencyProperty)
        {
            _dependencyObject = dependencyObject;
            _dependencyProperty = depndencyProperty;
        }

        public T Value
        {
            get
            {
                // This is a direct cast. A stored int read through
                // ReadOnlyDependencyPropertyWrapper<long> throws InvalidCastException, because a
                // boxed int does not unbox as long.
                return (T)_dependencyObject.GetValue(_dependencyProperty);
            }
        }

        private event EventHandler _valueChanged;

        public event EventHandler ValueChanged
        {
            add
            {
                // A null descriptor means nothing is hooked yet, so only the first subscriber
                // attaches.
                if (_dependencyPropertyDescriptor == null)
                {
                    _dependencyPropertyDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(_dependencyProperty, _dependencyProperty.OwnerType);
                    _dependencyPropertyDescriptor.AddValueChanged(_dependencyObject, DependencyPropertyChanged);
                }
                _valueChanged += value;
            }
            remove
            {
                _valueChanged -= value;
                // The descriptor check lets a remove without any earlier add pass quietly.
                if (_valueChanged == null && _dependencyPropertyDescriptor != null)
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
