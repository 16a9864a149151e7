using System;
using System.Linq.Expressions;
using System.Reflection;

namespace BrinoZo.UndoRedo
{
	/// <summary>
	/// Class for an undoable command that sets a value to a Property
	/// </summary>
	public class PropertyUndoableCommand : BaseUndoableCommand
	{
		#region Fields

		private readonly object _target;
		private readonly PropertyInfo _propertyInfo;
		private readonly object _initialValue;
		private readonly object _value;
		private readonly string _commandDescription;
		private readonly bool _makesDirty;

		#endregion

		#region Constructors

		/// <summary>
		/// Both values are captured up front, so Undo restores the value read at creation, not the
		/// value present at Execute time.
		/// </summary>
		private PropertyUndoableCommand(object target, PropertyInfo propertyInfo, object initialValue, object value, string description, bool makesDirty)
		{
			if (target == null)
				throw new ArgumentNullException("target");
			if (propertyInfo == null)
				throw new ArgumentNullException("propertyInfo");

			_target = target;
			_propertyInfo = propertyInfo;
			_value = value;
			_commandDescription = description;
			_makesDirty = makesDirty;
			_initialValue = initialValue;
		}
		#endregion

		/// <summary>
		/// Creates a PropertyUndoableCommand for a class
		/// </summary>
		/// <typeparam name="TTarget">type of the target object (YOU DON'T NEED TO PROVIDE THIS, USE THE TARGET'S TYPE HERE)</typeparam>
		/// <typeparam name="TValue">type of the value to set (or return)</typeparam>
		/// <param name="target">target to perform the property set</param>
		/// <param name="action">action that returns the wanted property, e.g. '() => person.Name' for Person.Name
		///  NOTE: including indexing of properties is not supported by the compiler</param>
		/// <param name="value">value of the new property</param>
		/// <param name="description">description to use</param>
		/// <param name="makesDirty">flag that indicates if it makes/adds dirtyness (on by default)</param>
		/// <returns>PropertyWithUndoCommand ready to use</returns>
		public static PropertyUndoableCommand CreatePropertyUndoableCommand<TTarget, TValue>(TTarget target,
			Expression<Func<TValue>> action, TValue value, string description, bool makesDirty = true)
		{
			// Only the member name is taken from the expression; the property is then looked up by
			// name on TTarget.
			return CreatePropertyUndoableCommand(target, GetPropertyName(action), value, description, makesDirty);
		}

		/// <summary>
		/// Creates a PropertyUndoableCommand for a class
		/// </summary>
		/// <typeparam name="TTarget">type of the target object (YOU DON'T NEED TO PROVIDE THIS, USE THE TARGET'S TYPE HERE)</typeparam>
		/// <param name="target">target to perform the property set</param>
		/// <param name="propertyName">name/path of the property to get</param>
		/// <param name="value">value of the new property</param>
		/// <param name="description">description to use</param>
		/// <param name="makesDirty">flag that indicates if it makes/adds dirtyness (on by default)</param>
		/// <returns>PropertyWithUndoCommand ready to use</returns>
		public static PropertyUndoableCommand CreatePropertyUndoableCommand<TTarget>(TTarget target,
			string propertyName, object value, string description, bool makesDirty = true)
		{
			// The lookup uses the static type TTarget, not the runtime type of target, so a
			// property declared only on a derived class is not found here.
			return CreatePropertyUndoableCommand(target, GetPropertyPublicOrNonPublic(typeof(TTarget), propertyName), value, description, makesDirty);
		}

		/// <summary>
		/// Creates a PropertyUndoableCommand for a class
		/// </summary>
		/// <typeparam name="TTarget">type of the target object (YOU DON'T NEED TO PROVIDE THIS, USE THE TARGET'S TYPE HERE)</typeparam>
		/// <param name="target">target to perform the property set</param>
		/// <param name="propertyInfo">PropertyInfo of the property to get</param>
		/// <param name="value">value of the new property</param>
		/// <param name="description">description to use</param>
		/// <param name="makesDirty">flag that indicates if it makes/adds dirtyness (on by default)</param>
		/// <returns>PropertyWithUndoCommand ready to use</returns>
		public static PropertyUndoableCommand CreatePropertyUndoableCommand<TTarget>(TTarget target,
			PropertyInfo propertyInfo, object value, string description, bool makesDirty = true)
		{
			// Checked before GetValue so a null target or property fails with an argument error
			// rather than a reflection error.
			if (target == null)
				throw new ArgumentNullException("target");
			if (propertyInfo == null)
				throw new ArgumentNullException("propertyInfo");

			// Reads the current value as the undo value; calling this after the value already
			// changed records the wrong initial state.
			var initialValue = propertyInfo.GetValue(target);

			return new PropertyUndoableCommand(target, propertyInfo, initialValue, value, description, makesDirty);
		}

		/// <summary>
		/// Creates a PropertyUndoableCommand for a class
		/// </summary>
		/// <typeparam name="TTarget">type of the target object (YOU DON'T NEED TO PROVIDE THIS, USE THE TARGET'S TYPE HERE)</typeparam>
		/// <typeparam name="TValue">type of the value to set (or return)</typeparam>
		/// <param name="target">target to perform the property set</param>
		/// <param name="action">action that returns the wanted property, e.g. '() => person.Name' for Person.Name
		///  NOTE: including indexing of properties is not supported by the compiler</param>
		/// <param name="initialValue">initial value of the property</param>
		/// <param name="value">new value of the property</param>
		/// <param name="description">description to use</param>
		/// <param name="makesDirty">flag that indicates if it makes/adds dirtyness (on by default)</param>
		/// <returns>PropertyWithUndoCommand ready to use</returns>
		public static PropertyUndoableCommand CreatePropertyUndoableCommandWithDefinedInitialValue<TTarget, TValue>
			(TTarget target,
			Expression<Func<TValue>> action, object initialValue, object value, string description, bool makesDirty = true)
		{
			// Skips reading the property, for callers that changed the value before building the
			// command; the given initialValue is what Undo restores.
			return new PropertyUndoableCommand(target, GetPropertyPublicOrNonPublic(typeof(TTarget), GetPropertyName(action)), initialValue, value, description, makesDirty);
		}

		#region BaseUndoableCommand implementation

		public override string CommandDescription
		{
			get { return _commandDescription; }
		}

		public override bool MakesDirty
		{
			get { return _makesDirty; }
		}

		public override void Execute()
		{
			SetValueOnTarget(_value);
		}

		public override void Undo()
		{
			SetValueOnTarget(_initialValue);
		}

		#endregion

		#region Internal

		private void SetValueOnTarget(object value)
		{
			_propertyInfo.SetValue(_target, value);
		}

		private static string GetPropertyName<T>(Expression<Func<T>> action)
		{
			// The body must be a direct member access such as () => person.Name; a converted or
			// method-call body throws InvalidCastException here.
			var expression = (MemberExpression)action.Body;

			return expression.Member.Name;
		}

		private static PropertyInfo GetPropertyPublicOrNonPublic(Type targetType, string propertyName)
		{
			// Static and non-public members are included, so private setters and static properties
			// can be targeted.
			var propertyInfo = targetType.GetProperty(propertyName, BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

			// Falls back to the interfaces only when the class itself has no such property, which
			// reaches explicitly implemented interface properties; the first interface match wins.
			if (propertyInfo == null)
				foreach (var interfaceType in targetType.GetInterfaces())
				{
					var interfacePropertyInfo = GetPropertyPublicOrNonPublic(interfaceType, propertyName);
					if (interfacePropertyInfo != null)
						return interfacePropertyInfo;
				}

			// Null when nothing matched, which the private constructor then rejects with
			// ArgumentNullException.
			return propertyInfo;
		}

		#endregion
	}
}
