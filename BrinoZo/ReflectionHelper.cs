/*
 * Reads a member-access lambda such as () => a.B.C. GetPropertyName returns the name of the last
 * member, and GetPropertyOwner evaluates everything to its left to get the object that holds that
 * member.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace BrinoZo
{
	public static class ReflectionHelper
	{
		public static string GetPropertyName<T>(Expression<Func<T>> action)
		{
			// The body is cast to MemberExpression, so a lambda that is not a plain member access
			// throws InvalidCastException.
			return ((MemberExpression)action.Body).Member.Name;
		}

		public static object GetPropertyOwner<T>(Expression<Func<T>> propertyExpression)
		{
			// Members are found innermost first, and the stack makes them pop in evaluation order,
			// outermost first.
			var memberStack = new Stack<MemberInfo>();
			Expression examinedExpression = ((MemberExpression) propertyExpression.Body).Expression;
			while (examinedExpression is MemberExpression)
			{
				var memberExpression = examinedExpression as MemberExpression;
				memberStack.Push(memberExpression.Member);
				examinedExpression = memberExpression.Expression;
			}
			object propertyOwner = (examinedExpression as ConstantExpression).Value;

			// For () => a.B.C with a captured local a, the stack holds a on top and B below it.
			// Popping reads field a from the constant object, then reads property B on that
			// result, which yields the owner of C.
			while (memberStack.Count > 0)
			{
				MemberInfo member = memberStack.Pop();
				if (member.MemberType == MemberTypes.Property)
				{
					// Non-public instance members are looked up too, so private fields and
					// properties in the chain resolve.
					propertyOwner = propertyOwner.GetType().GetProperty(member.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
						.GetValue(propertyOwner, null);
				}
				else if (member.MemberType == MemberTypes.Field)
				{
					propertyOwner = propertyOwner.GetType().GetField(member.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
						.GetValue(propertyOwner);
				}
				else
					throw new NotSupportedException();
			}
			return propertyOwner;
		}
	}
}
