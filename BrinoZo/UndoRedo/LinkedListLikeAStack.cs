/*
 * Extension methods that treat the head of a LinkedList as a stack top. Pop fails on an empty list
 * because First is null.
 */
using System.Collections.Generic;

namespace BrinoZo.UndoRedo
{
	public static class LinkedListLikeAStack
	{
		public static T Pop<T>(this LinkedList<T> linkedList)
		{
			var obj = linkedList.First.Value;
			linkedList.RemoveFirst();

			return obj;
		}

		public static void Push<T>(this LinkedList<T> linkedList, T objToPush)
		{
			linkedList.AddFirst(objToPush);
		}
	}
}
