using System.Windows;

namespace Custom.Flyout.Placement
{
	/// <summary>Represents the result of a IPlacement object.</summary>
	public class PlacementAlgorithmResult 
	{
		/// <summary>
		/// Item top-left in host coordinates, offsets included.
		/// </summary>
		public Point FlyoutItemPlacement { get; set; }
		/// <summary>
		/// Shift of the indicator along the item's edge; only one axis is nonzero.
		/// </summary>
		public Point IndicatorOffset { get; set; }
	}
}
