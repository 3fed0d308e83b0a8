/*
 * Position reading whose ToDataValues yields five values in the order Timestamp, Latitude,
 * Longitude, Elevation, Accuracy.
 */
namespace Velsavel.Data.Types
{
	public class CoordinateData : SensorData
	{
		public double Latitude { get; set; }

		public double Longitude { get; set; }

		public double Elevation { get; set; }

		public double Accuracy { get; set; }

	    public override double[] ToDataValues()
        {
			return new double[] {Timestamp, Latitude, Longitude, Elevation, Accuracy};
        }
	}
}
