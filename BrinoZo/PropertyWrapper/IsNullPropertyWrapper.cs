/*
 * Tracks whether a source wrapper's value is null. It recomputes on every source ValueChanged and
 * raises its own ValueChanged only when the boolean actually flips.
 */
using System;

namespace BrinoZo.PropertyWrapper
{
	public class IsNullPropertyWrapper<T> : IReadOnlyPropertyWrapper<bool> where T : class
	{
		private readonly IReadOnlyPropertyWrapper<T> _sourceProperty;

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

		public IsNullPropertyWrapper(IReadOnlyPropertyWrapper<T> sourceProperty)
		{
			_sourceProperty = sourceProperty;

			// The anonymous handler is never removed, so this wrapper keeps reacting for as long
			// as the source raises events.
			_sourceProperty.ValueChanged += (sender, args) => UpdateValue();

			// _value starts false, so a non-null source raises nothing here. A null source flips
			// it to true while no subscriber can be attached yet.
			Value = _sourceProperty.Value == null;
		}

		private void UpdateValue()
		{
			Value = _sourceProperty.Value == null;
		}
	}
}
