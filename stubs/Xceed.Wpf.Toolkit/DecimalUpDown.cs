// Stand-in for the Xceed WPF toolkit's DecimalUpDown (Xceed.Wpf.Toolkit), which no registry here serves:
// a number box for decimals, stepping by 1 unless Increment says otherwise.
using System.Globalization;

namespace Xceed.Wpf.Toolkit
{
    public class DecimalUpDown : UpDownBase<decimal>
    {
        protected override bool TryParse(string text, out decimal value)
        {
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value);
        }

        protected override decimal Add(decimal value, decimal step) { return value + step; }

        protected override decimal Subtract(decimal value, decimal step) { return value - step; }

        protected override decimal DefaultIncrement { get { return 1m; } }
    }
}
