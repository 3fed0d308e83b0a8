using Velsavel.Data.Enumerations;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// The preferences of an Aquaflex sensor profile: the calibration of its moisture
    /// </summary>
    public class AquaflexPreferences
    {
        public AquaflexSoilType SoilType { get; set; }
        /// <summary>
        /// Stored as a plain int; no range is enforced in this type.
        /// </summary>
        public int CalType { get; set; }
    }
}
