namespace Velsavel.Data.Charting
{
    /// <summary>
    /// None is member 0, so an AxisPosition field that is never set reads as None.
    /// </summary>
    public enum AxisPosition
    {
        /// <summary>
        /// No position specifically set
        /// </summary>
        None,
        /// <summary>
        /// Specifies that the axis should be positioned on the left of the plot area
        /// </summary>
        Left,
        /// <summary>
        /// Specifies that the axis be positioned on the right of the plot area
        /// </summary>
        Right,
        /// <summary>
        /// Specifies that the axis be positioned above the plot area
        /// </summary>
        Top,
        /// <summary>
        /// Specifies that the axis be positioned below the plot area
        /// </summary>
        Bottom
    }
}
