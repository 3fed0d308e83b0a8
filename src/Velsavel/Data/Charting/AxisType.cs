namespace Velsavel.Data.Charting
{
    /// <summary>
    /// Default is member 0, so an AxisType field that is never set means Default, not Line.
    /// </summary>
    public enum AxisType
    {
        /// <summary>
        /// A default axis.  The default axis will query the plot object for it's prefered axis type and instantiate
        /// an instance of that axis.
        /// </summary>
        Default,
        /// <summary>
        /// A linear axis.  This is the most common type of axis used for finance and scientific plots.
        /// </summary>
        Line,
        /// <summary>
        /// A bar axis with regions used for pie and bar charts.
        /// </summary>
        Bar,
    }
}
