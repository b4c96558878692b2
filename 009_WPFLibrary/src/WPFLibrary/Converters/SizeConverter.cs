/*
 * Formats a byte count, passed as a boxed long, as whole kilobytes for display; negative sizes
 * show nothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WpfLibrary.Converters
{
    public class SizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            long size = (long)value;
            if (size < 0)
            {
                return string.Empty;
            }
            else if (size > 1024)
            {
                return ((size / 1024)).ToString("###,###,###,### KB");
            }
            else
            {
                return "1 KB";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
