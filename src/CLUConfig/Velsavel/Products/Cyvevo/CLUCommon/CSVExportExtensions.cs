using System.IO;
using Velsavel.Data.Types;
using Velsavel.Data.Formatting;

namespace Velsavel.Products.Cyvevo.CLUCommon
{
    /// <summary>
    /// the CSVExport calls of the SI160Connector: one record at a time, then written to a file
    /// </summary>
    static class CSVExportExtensions
    {
        /// <summary>
        /// Wraps a single reading in a one-element array for the array overload.
        /// </summary>
        public static void AddSensorAndData(this CSVExport export, SensorProfile profile, ISensorData data)
        {
            export.AddSensorAndData(profile, new ISensorData[] { data });
        }

        public static void SaveToFile(this CSVExport export, string fileName)
        {
            // File.Create overwrites an existing file. The using block closes the stream even if
            // writing throws.
            using (FileStream stream = File.Create(fileName))
            {
                export.WriteContents(stream);
            }
        }
    }
}
