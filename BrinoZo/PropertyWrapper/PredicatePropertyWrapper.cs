using System;

namespace BrinoZo.PropertyWrapper
{
	/// <summary>
	/// Static class that helps creation of PredicateProperties by defining the type parameter automatically
	/// </summary>
	public static class PredicatePropertyWrapper
	{
		/// <summary>
		/// Type inference spares callers from naming T.
		/// </summary>
		public static IReadOnlyPropertyWrapper<bool> Create<T>(IReadOnlyPropertyWrapper<T> propertyWrapper, Func<T, bool> predicate)
		{
			return new PredicatePropertyWrapper<T>(propertyWrapper, predicate);
		}
	}
}
