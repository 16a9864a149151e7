namespace Custom.Flyout
{
    /// <summary>
    /// Side of the placement target on which the flyout panel is shown.
    /// </summary>
    public enum FlyoutPlacementMode
    {
        /// <summary>
        /// Position is on the top
        /// </summary>
        Top,

        /// <summary>
        /// Position is on the bottom
        /// </summary>
        Bottom,

        /// <summary>
        /// Position is on the left
        /// </summary>
        Left,

        /// <summary>
        /// Position is on the right
        /// </summary>
        Right
    }
}
