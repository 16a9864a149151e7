/*
 * Observable collection whose Clear removes items one by one from the end, so listeners get a
 * Remove notification per item instead of a Reset.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BrinoZo
{
	public class NoResetObservableCollection<T> : ObservableCollection<T>
	{
		public NoResetObservableCollection()
		{
		}

		public NoResetObservableCollection(IEnumerable<T> data)
			: base(data)
		{
		}

		protected override void ClearItems()
		{
			while (Count > 0)
			{
				RemoveAt(Count - 1);
			}
		}
	}
}
