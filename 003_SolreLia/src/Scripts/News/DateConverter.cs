/*
 * Formats a bound value as yyyy/MM/dd for display; conversion runs one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SolreLia.Scripts.News
{
    public class DateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return string.Empty;
            string dateStr = value.ToString() ?? string.Empty;
            // TryParse uses the current thread culture, not the culture argument.
            if (DateTime.TryParse(dateStr, out DateTime date))
            {
                return date.ToString("yyyy/MM/dd");
            }

            // Unparseable text is kept, with its dashes swapped for slashes.
            return dateStr.Replace('-', '/');
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
