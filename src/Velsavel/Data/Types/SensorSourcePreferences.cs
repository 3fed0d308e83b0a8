namespace Velsavel.Data.Types
{
    /// <summary>
    /// Preferences of a sensor's configuration, stored in the table of their type
    /// </summary>
    public interface ISensorPreferences
    {
    }

    /// <summary>
    /// Base of the preferences that link a sensor to its source
    /// </summary>
    public class SensorSourcePreferences : ISensorSourcePreferences
    {
        /// <summary>
        /// Both links are nullable, so a sensor can have neither a source nor a connection.
        /// </summary>
        public int? SourceId { get; set; }
        public int? ConnnectionId { get; set; }
    }
}
