/*
 * Turns a bool edited flag into a marker: true becomes "*", false an empty string; binding is
 * one-way only, as ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WpfLibrary.Converters
{
    public class IsEditedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast throws for null or non-bool values.
            if ((bool)value)
            {
                return "*";
            }
            else
            {
                return string.Empty;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
