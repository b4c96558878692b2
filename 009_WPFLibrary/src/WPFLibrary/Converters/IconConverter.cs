/*
 * Returns the Icon of a FileDataModel for binding, calling GetShellInfo first whenever
 * HasShellInfo is still false.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using WpfLibrary.Models;

namespace WpfLibrary.Converters
{
    public class IconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is cast directly, so anything other than a FileDataModel throws.
            FileDataModel file = (FileDataModel)value;

            if (!file.HasShellInfo)
            {
                file.GetShellInfo();
            }

            return file.Icon;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
