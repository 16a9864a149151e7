/*
 * Wraps a fixed value as a read-only property wrapper whose ValueChanged event never fires. This
 * lets consumers that expect a changeable source be given a constant.
 */
using System;

namespace BrinoZo.PropertyWrapper
{
	/// <summary>
	/// Constant ReadOnly IPropertyWrapper
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class ConstReadOnlyProperty<T> : IReadOnlyPropertyWrapper<T>
	{
		public T Value { get; private set; }

		public ConstReadOnlyProperty(T value)
		{
			Value = value;
		}

		#region Implementation of IValueChangedTrigger

		/// <summary>
		/// Not supported
		/// </summary>
		public event EventHandler ValueChanged
		{
			// Handlers are accepted and dropped, since Value is set only in the constructor and
			// never changes.
			add { }
			remove { }
		}
		#endregion
	}

	public static class ConstReadOnlyProperty
	{
		public static ConstReadOnlyProperty<T> Create<T>(T value)
		{
			return new ConstReadOnlyProperty<T>(value);
		}

		/// <summary>
		/// Shared boolean constants, so callers can reuse them instead of creating new instances.
		/// </summary>
		public static readonly ConstReadOnlyProperty<bool> True = Create(true);
		public static readonly ConstReadOnlyProperty<bool> False = Create(false);
	}
}
