/*
 * Chart trace settings in which only Colour reports changes, calling OnPropertyChanged with its
 * name after storing the value; the other properties are plain auto-properties.
 */
namespace Velsavel.Data.Types
{
	public class ChartProfileTrace : ModelBase
	{
		private string _colour;

		public int Id { get; set; }

        public string Uid { get; set; }

		public string Colour
		{
			get
			{
				return _colour;
			}
			set
			{
				_colour = value;
				OnPropertyChanged ("Colour");
			}
		}

		public bool IsLowerSensor { get; set; }

        public bool IsSmoothed { get; set; }

		public bool Is9amTemperature { get; set; }

		public int DataIndex { get; set; }
	}
}
