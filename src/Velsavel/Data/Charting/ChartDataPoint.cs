#region File Description And Using Statements
/*
ChartDataPoint.

ChartのPointモデル．常にdoubleです．
*/
#endregion


namespace Velsavel.Data.Charting
{
    /// <summary>
    /// A mutable X/Y pair; the constructor only copies its two arguments into the settable
    /// properties.
    /// </summary>
    public class ChartDataPoint
	{
        public static readonly ChartDataPoint Undefined;

        public ChartDataPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
	}
}
