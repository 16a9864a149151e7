/*
 * Declares a TimeSpanHelper class that has no fields or methods.
 */
using SciChart.Data.Model;
using SciChart.Core.Extensions;
using SciChart.Charting.Visuals.Axes;

namespace LanbeLix.Helpers
{
	public class TimeSpanHelper
    {
		
    }
}
