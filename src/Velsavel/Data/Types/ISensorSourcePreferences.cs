namespace Velsavel.Data.Types
{
    /// <summary>
    /// Both references are nullable, and either one may be unset.
    /// </summary>
    public interface ISensorSourcePreferences
    {
        /// <summary>
        /// Reference to the source of the sensor.
        /// </summary>
        int? SourceId { get; set; }

        /// <summary>
        /// Reference to the login connection preferences of the sensor.
        /// </summary>
        int? ConnnectionId { get; set; }
    }
}
