namespace Velsavel.Data.Types
{
	/// <summary>
	/// Base for one-value types: subclasses override only names and units, and ToDataValues stays
	/// Timestamp then Value.
	/// </summary>
	public class GenericSingleValueData : SensorData
	{
		private double _value;

		/// <summary>
		/// Gets or sets the data value
		/// </summary>
		/// <value>The Value in its raw form</value>
		public double Value {
			get
			{
				return _value;
			}
			set
			{
				_value = value;
			}
		}

		public override string[] GetDataUnitsStrings ()
		{
			return new string[] { "" };
		}

		public override string[] GetDataNameStrings ()
		{
			return new string[] { "Generic" };
		}

		public override double[] ToDataValues()
		{
			return new double[] { Timestamp, Value };
		}
	}
}
