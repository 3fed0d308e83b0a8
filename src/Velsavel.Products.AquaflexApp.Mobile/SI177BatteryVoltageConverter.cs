/*
 * Turns a battery voltage double into a percentage string using a fifth-order polynomial in the
 * reading minus 3.2. The result is clamped to 0–100 and rounded. Null or non-double values give
 * "NA".
 */
using System;
using System.Globalization;

using Xamarin.Forms;

namespace Velsavel.Products.AquaflexApp
{
    public class SI177BatteryVoltageConverter : IValueConverter
    {
        public static SI177BatteryVoltageConverter Instance = new SI177BatteryVoltageConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var result = 0.0;

            if (value != null && value is double)
            {
                var reading = (double)value - 3.2;

                // Example: 3.7 gives reading 0.5, so 2.34 − 17.5 + 100 − 30 = 54.84, which is
                // shown as "55%".
                result = 75 * Math.Pow(reading, 5) - 140 * Math.Pow(reading, 3) + 200 * reading - 30;

                if (result < 0) result = 0;
                if (result > 100) result = 100;

                return string.Format("{0}%", Math.Round(result, 0));
            }
            return string.Format("NA");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
