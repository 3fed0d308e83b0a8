/*
 * Binding converters for time and dictionary values. One shows a UTC time as local time and
 * converts it back to UTC. The other turns a value into the position of its entry among a
 * dictionary's values, for a picker listing the keys, and turns a picked position back into the
 * value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace Xamarin.Velsavel
{
    /// <summary>
    /// A stored UTC time shown as local time
    /// </summary>
    public class DateUtcToLocalConverter : IValueConverter
    {
        public static readonly DateUtcToLocalConverter Instance = new DateUtcToLocalConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The stored kind is overwritten with Utc before converting, so an Unspecified value
            // from storage is treated as UTC; values that are not DateTime pass through unchanged.
            return value is DateTime ? (object)DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc).ToLocalTime() : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ToUniversalTime treats an Unspecified time as local, which is the kind a picker's
            // value usually has.
            return value is DateTime ? (object)((DateTime)value).ToUniversalTime() : value;
        }
    }

    /// <summary>
    /// A value shown as the index of its key in the dictionary, as a picker of the keys selects it
    /// </summary>
    public class DictionaryValueToKeyConverter<TKey, TValue> : IValueConverter
    {
        readonly Dictionary<TKey, TValue> dictionary;

        public DictionaryValueToKeyConverter(Dictionary<TKey, TValue> dictionary)
        {
            this.dictionary = dictionary;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values of another convertible type are first changed to TValue with invariant
            // culture, e.g. a long 60 becomes int 60 when TValue is int. Enum types are left out
            // of this conversion. The result is the position of the first equal value in the
            // dictionary's value order, or -1 if none.
            if (value is IConvertible && !(value is TValue) && !typeof(TValue).IsEnum)
                value = System.Convert.ChangeType(value, typeof(TValue), CultureInfo.InvariantCulture);
            return dictionary.Values.ToList().FindIndex(v => Equals(v, value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed int. An index outside the dictionary, such as -1 when
            // nothing is picked, gives default(TValue).
            var index = (int)value;
            return index >= 0 && index < dictionary.Count ? (object)dictionary.Values.ElementAt(index) : default(TValue);
        }
    }
}
