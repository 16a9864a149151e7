/*
 * Orders time traces by repeat number, then by parameter, then by name.
 */
using System;
using System.Collections.Generic;

namespace CaldaLio
{
	/// <summary>
	/// Compares curves on 1)Repeat number 2)Parameter 3)Name.
	/// </summary>
	public class TPCurveComparer1 : IComparer<TPTimeTrace>
	{
		public int Compare(TPTimeTrace ca, TPTimeTrace cb)
		{
			if (ca.RepeatNumber != cb.RepeatNumber)
			{
				// The sign of the difference puts the lower repeat number first.
				return ca.RepeatNumber - cb.RepeatNumber;
			}
			else if (ca.Parameter != cb.Parameter)
			{
				return ca.Parameter.CompareTo(cb.Parameter);
			}
			else
				return String.Compare(ca.Name, cb.Name);
		}

	}
}
