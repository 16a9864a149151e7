using System;
using System.Collections.Generic;

namespace CaldaLio
{
	/// <summary>
	/// Compares curves on their time stamp.
	/// </summary>
	public class TPCurveComparer3 : IComparer<TPTimeTrace>
	{
		public int Compare(TPTimeTrace ca, TPTimeTrace cb)
		{		
			// Only the time stamp decides, so traces with equal stamps compare as equal.
			return DateTime.Compare(ca.TimeStamp, cb.TimeStamp);
		}

	}
}
