using System;
using System.Collections.Generic;

namespace BrinoZo.PropertyWrapper
{
	/// <summary>
	/// Wrapper for checking if a Property with a value is the same as a value stored on the property
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class IsPropertyCurrentValueReadOnlyPropertyWrapper<T> : IReadOnlyPropertyWrapper<bool> where T : struct
	{
		/// <summary>
		/// Exactly one of the two sources is set, chosen by the constructor used.
		/// </summary>
		private readonly T _currentValue;

		private readonly IReadOnlyPropertyWrapper<T> _propertyWithValue;
		private readonly IReadOnlyPropertyWrapper<T?> _nullablePropertyWithValue;

		public IsPropertyCurrentValueReadOnlyPropertyWrapper(T currentValue, IReadOnlyPropertyWrapper<T> propertyWithValue)
		{
			_currentValue = currentValue;
			_propertyWithValue = propertyWithValue;

			_propertyWithValue.ValueChanged += (sender, args) => UpdateValue();

			UpdateValue();
		}

		/// <summary>
		/// A null source value always counts as not equal.
		/// </summary>
		public IsPropertyCurrentValueReadOnlyPropertyWrapper(T currentValue, IReadOnlyPropertyWrapper<T?> nullablePropertyWithValue)
		{
			_currentValue = currentValue;
			_nullablePropertyWithValue = nullablePropertyWithValue;

			_nullablePropertyWithValue.ValueChanged += (sender, args) => UpdateValue();

			// Initial computation happens before outside subscribers exist, so no visible event is
			// raised.
			UpdateValue();
		}

		/// <summary>
		/// Value of the wrapped property
		/// </summary>
		private bool _value;

		public bool Value
		{
			get { return _value; }
			private set
			{
				if (_value != value)
				{
					_value = value;
					OnValueChanged();
				}
			}
		}

		#region Implementation of IValueChangedTrigger

		/// <summary>
		/// Event that triggers when the wrapped property changes
		/// </summary>
		public event EventHandler ValueChanged;

		protected virtual void OnValueChanged()
		{
			var handler = ValueChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}
		#endregion

		private void UpdateValue()
		{
			// A null _propertyWithValue means the nullable constructor was used.
			if (_propertyWithValue != null)
				Value = EqualityComparer<T>.Default.Equals(_propertyWithValue.Value, _currentValue);
			else if (_nullablePropertyWithValue.Value == null)
				Value = false;
			else
				Value = EqualityComparer<T>.Default.Equals(_nullablePropertyWithValue.Value.Value, _currentValue);
		}
	}
}
