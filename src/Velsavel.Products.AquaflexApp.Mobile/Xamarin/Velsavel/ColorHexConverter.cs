/*
 * Converts a stored trace colour, either a name from the app's colour table or a hex string, into
 * a Color or into a name the colour picker can select. When converting back, the picker's value is
 * stored unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Velsavel.Products.AquaflexApp;
using Xamarin.Forms;

namespace Xamarin.Velsavel
{
    /// <summary>
    /// A trace colour, stored as a colour name or a hex string, as a Color or as its name for the colour picker
    /// </summary>
    public class ColorHexConverter : IValueConverter
    {
        public static readonly ColorHexConverter Instance = new ColorHexConverter();

        /// <summary>
        /// The shared table from AppHelpers; ColorNames below is a list copied from its keys when
        /// this type initialises.
        /// </summary>
        public static Dictionary<string, Color> colorTable = AppHelpers.SensorTraceNameColors;

        public static readonly List<string> ColorNames = colorTable.Keys.ToList();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            if (string.IsNullOrEmpty(text))
                return targetType == typeof(Color) ? (object)Color.Default : null;

            Color color;
            // A table name wins; any other text is parsed as hex.
            if (!colorTable.TryGetValue(text, out color))
                color = Color.FromHex(text);
            if (targetType == typeof(Color))
                return color;

            // For a non-Color target this gives the name of the first table colour equal to the
            // parsed colour, else the text itself. So a hex string matching a table colour shows
            // as that colour's name in the picker.
            return colorTable.FirstOrDefault(q => q.Value == color).Key ?? text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // No conversion back: the chosen name or the original text is stored as is, and
            // Convert accepts either form.
            return value;
        }
    }
}
