/*
 * Flattens a tree into a lazy sequence from a root and a child-getter. The depth-first version
 * works by recursion; the breadth-first version re-reads its own output as a queue.
 */
using System;
using System.Collections.Generic;

namespace BrinoZo
{
	public static class TreeHelper
	{
		public static IEnumerable<T> AsDepthFirstEnumerable<T>(T head, Func<T,IEnumerable<T>> childrenFunc)
		{
			yield return head;
			foreach (var node in childrenFunc(head))
				foreach (var child in AsDepthFirstEnumerable(node, childrenFunc))
					yield return child;
		}

		public static IEnumerable<T> AsBreadthFirstEnumerable<T>(T head, Func<T, IEnumerable<T>> childrenFunc)
		{
			yield return head;
			var last = head;
			foreach (var node in AsBreadthFirstEnumerable(head, childrenFunc))
			{
				foreach (var child in childrenFunc(node))
				{
					yield return child;
					last = child;
				}
				// Stops once the node just expanded added nothing and was the last item yielded,
				// which means no node is left to expand.
				if (last.Equals(node)) break;
			} 
		}
	}
}
