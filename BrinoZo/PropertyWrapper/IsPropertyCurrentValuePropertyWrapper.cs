using System;
using System.Collections.Generic;

namespace BrinoZo.PropertyWrapper
{
	/// <summary>
	/// Wrapper for checking if a Property with a value is the same as a value stored on the property
	/// </summary>
	/// <typeparam name="T">type of property to check value</typeparam>
	public class IsPropertyCurrentValuePropertyWrapper<T> : IPropertyWrapper<bool> where T : struct
	{
		/// <summary>
		/// Two-way: true sets the source to the stored value, false clears it to null.
		/// </summary>
		private readonly T _currentValue;

		private readonly IPropertyWrapper<T?> _nullablePropertyWithValue;
		/// <summary>
		/// Set while reading from the source so the resulting Value change is not written back to
		/// it.
		/// </summary>
		private bool _updatingInternally;

		public IsPropertyCurrentValuePropertyWrapper(T currentValue, IPropertyWrapper<T?> nullablePropertyWithValue)
		{
			_currentValue = currentValue;
			_nullablePropertyWithValue = nullablePropertyWithValue;

			_nullablePropertyWithValue.ValueChanged += (sender, args) => UpdateValue();

			UpdateValue();
		}

		/// <summary>
		/// Value of the wrapped property
		/// </summary>
		private bool _value;

		public bool Value
		{
			get { return _value; }
			set
			{
				if (_value != value)
				{
					// _value is set before writing the source, so the source's change event finds
					// the value already matching and stops.
					_value = value;
					if (!_updatingInternally)
						UpdateProperty();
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
			_updatingInternally = true;
			if (_nullablePropertyWithValue.Value == null)
				Value = false;
			else
				Value = EqualityComparer<T>.Default.Equals(_nullablePropertyWithValue.Value.Value, _currentValue);
			// Not reset if reading the source throws.
			_updatingInternally = false;
		}

		private void UpdateProperty()
		{
			// Setting false clears the source even when it held some other value, not just the
			// stored one.
			if (Value)
			{
				_nullablePropertyWithValue.Value = _currentValue;
			}
			else
			{
				_nullablePropertyWithValue.Value = null;
			}
		}
	}
}
