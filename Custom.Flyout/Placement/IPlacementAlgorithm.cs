using System.Windows;

namespace Custom.Flyout.Placement
{
    /// <summary>
    /// Computes where a flyout panel goes on one side of its target. Call Setup before the fit
    /// checks and CalculatePlacement.
    /// </summary>
    public interface IPlacementAlgorithm
    {
        /// <summary>
        /// Setup
        /// </summary>
        /// <param name="flyout"></param>
        /// <param name="flyoutItem"></param>
        /// <param name="placementTarget"></param>
        /// <param name="hostElement"></param>
        /// <param name="pointOfTarget"></param>
        void Setup(Flyout flyout, FlyoutItem flyoutItem, FrameworkElement placementTarget, FrameworkElement hostElement, Point pointOfTarget);

        /// <summary>
        /// Return true if Flyout item fit by width
        /// </summary>
        /// <returns></returns>
        bool IsFitsWidth();

        /// <summary>
        /// Return true if Flyout item fit by height
        /// </summary>
        /// <returns></returns>
        bool IsFitsHeight();

        /// <summary>
        /// Calculate placement
        /// </summary>
        /// <returns></returns>
        PlacementAlgorithmResult CalculatePlacement();

        /// <summary>
        /// Release
        /// </summary>
        void Release();
    }
}
