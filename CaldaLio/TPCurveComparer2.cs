/*
 * Orders time traces by parameter, then by repeat number, then by name.
 */
using System;
using System.Collections.Generic;

namespace CaldaLio
{
	/// <summary>
	/// Compares curves on 1)Parameter 2)Repeat 3)Name.
	/// </summary>
	public class TPCurveComparer2 : IComparer<TPTimeTrace>
	{
		public int Compare(TPTimeTrace ca, TPTimeTrace cb)
		{
			if (ca.Parameter != cb.Parameter)
			{
				// Gives a fixed 1 or -1 instead of a difference, so the larger parameter sorts
				// later.
				if (ca.Parameter > cb.Parameter) return 1;
				else return -1;
			}
			else if (ca.RepeatNumber != cb.RepeatNumber)
			{
				return ca.RepeatNumber - cb.RepeatNumber;
			}
			else
				return String.Compare(ca.Name, cb.Name);
		}

	}
}
