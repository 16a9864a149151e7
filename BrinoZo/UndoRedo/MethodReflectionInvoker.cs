/*
 * Calls a MethodInfo on a stored owner by reflection, passing the stored arguments only when the
 * method declares parameters.
 */
using System.Linq;
using System.Reflection;

namespace BrinoZo.UndoRedo
{
	public class MethodReflectionInvoker : IInvoker
	{
		private readonly object _methodOwner;
		private readonly MethodInfo _method;
		/// <summary>
		/// Stays null with the two-argument constructor, so that form suits only parameterless
		/// methods.
		/// </summary>
		private readonly object[] _argument;

		public MethodReflectionInvoker(object methodOwner, MethodInfo method)
		{
			_methodOwner = methodOwner;
			_method = method;
		}

		/// <summary>
		/// Wraps the single argument in a one-element array, so an array argument is passed as one
		/// value and not spread as the params list.
		/// </summary>
		public MethodReflectionInvoker(object methodOwner, MethodInfo method, object argument)
			: this(methodOwner, method, new[] { argument })
		{}

		public MethodReflectionInvoker(object methodOwner, MethodInfo method, params object[] argument)
		{
			_methodOwner = methodOwner;
			_method = method;
			_argument = argument;
		}

		public void Invoke()
		{
			if (_method.GetParameters().Any())
				_method.Invoke(_methodOwner, _argument);
			else
				_method.Invoke(_methodOwner, null);
		}
	}
}
