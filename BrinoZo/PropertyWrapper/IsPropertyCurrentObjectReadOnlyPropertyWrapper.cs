using System;

namespace BrinoZo.PropertyWrapper
{
	/// <summary>
	/// Wrapper for checking if an Object Property is the same as a object stored on the property
	/// </summary>
	/// <typeparam name="T">type of property to check value</typeparam>
	public class IsPropertyCurrentObjectReadOnlyPropertyWrapper<T> : IReadOnlyPropertyWrapper<bool> where T : class
	{
		/// <summary>
		/// Reports whether the wrapped reference is the same object as the stored one.
		/// </summary>
		private readonly T _currentObject;

		private readonly IReadOnlyPropertyWrapper<T> _propertyWithObject;

		public IsPropertyCurrentObjectReadOnlyPropertyWrapper(T currentObject, IReadOnlyPropertyWrapper<T> propertyWithObject)
		{
			_currentObject = currentObject;
			_propertyWithObject = propertyWithObject;

			// The handler keeps this wrapper alive as long as the source lives.
			_propertyWithObject.ValueChanged += (sender, args) => UpdateValue();

			// Runs before any outside subscription, so the initial true value raises no visible
			// event.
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
			// Reference equality, since T is a class and == is not overloaded for a generic T; an
			// equal but distinct object gives false.
			Value = _propertyWithObject.Value == _currentObject;
		}
	}
}
