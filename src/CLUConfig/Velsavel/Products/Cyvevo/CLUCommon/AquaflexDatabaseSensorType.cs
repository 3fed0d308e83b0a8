namespace Velsavel.Products.Cyvevo.CLUCommon
{
    /// <summary>
    /// sensor ids of the SI160 firmware: the low byte of each sensor record in a v3 log block,
    /// also the last two digits of the sensor uid. Not the database's
    /// Velsavel.Data.Aquaflex.AquaflexDatabaseSensorType, which this one hides inside CLUCommon.
    /// </summary>
    public enum AquaflexDatabaseSensorType
    {
        /// <summary>
        /// The numbering starts at 1 and counts up, so VolumeA is 2 and SupercapVoltage is 15.
        /// Inserting or reordering members changes the ids matched in log records and the two-digit
        /// uid suffixes.
        /// </summary>
        AquaflexA = 1,
        VolumeA,
        VolumeB,
        VolumeC,
        TotalVolume,
        DigitalStatusA1,
        DigitalStatusA2,
        DigitalStatusA3,
        DigitalStatusB1,
        DigitalStatusB2,
        DigitalStatusB3,
        DigitalStatusC1,
        DigitalStatusC2,
        TemperatureDevice,
        SupercapVoltage
    }
}
