// Stand-in for the Xceed WPF toolkit's IntegerUpDown (Xceed.Wpf.Toolkit), which no registry here serves:
// a number box for whole numbers, stepping by 1 unless Increment says otherwise.
using System.Globalization;

namespace Xceed.Wpf.Toolkit
{
    public class IntegerUpDown : UpDownBase<int>
    {
        protected override bool TryParse(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value);
        }

        protected override int Add(int value, int step) { return value + step; }

        protected override int Subtract(int value, int step) { return value - step; }

        protected override int DefaultIncrement { get { return 1; } }
    }
}
