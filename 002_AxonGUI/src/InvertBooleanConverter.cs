using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace AxonGUI
{
    /// <summary>
    /// Shows the opposite of a bool, e.g. the AOM external-control switch on while AOMInternalMode
    /// is false.
    /// </summary>
    internal class InvertBooleanConverter : MarkupExtension, IValueConverter
    {
        private static InvertBooleanConverter _converter = null;

        /// <summary>
        /// Every XAML use gets the same shared instance.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null)
            {
                _converter = new InvertBooleanConverter();
            }
            return _converter;
        }

        /// <summary>
        /// One-way only: the switch shows the state the poll reads and never writes it back.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
