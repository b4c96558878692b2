using System.Globalization;
using System.Windows.Controls;

namespace WPFLibrary.Validators
{
    /// <summary>
    /// Accepts a whole-number wavelength from WavelengthMin to WavelengthMax nm inclusive, the
    /// range the tunable laser and its AOM calibration cover.
    /// </summary>
    public class WavelengthLimitValidationRule : ValidationRule
    {
        public static int WavelengthMin { get; } = 680;
        public static int WavelengthMax { get; } = 1300;

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int wavelength;
            if (value == null || !int.TryParse(value.ToString(), NumberStyles.Integer, cultureInfo, out wavelength))
                return new ValidationResult(false, "The wavelength must be a whole number.");
            if (wavelength < WavelengthMin || wavelength > WavelengthMax)
                return new ValidationResult(false, "The wavelength must be from " + WavelengthMin + " to " + WavelengthMax + " nm.");
            return ValidationResult.ValidResult;
        }
    }
}
