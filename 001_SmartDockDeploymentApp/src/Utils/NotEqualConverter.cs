using System;
using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.Utils
{
    public class NotEqualConverter : IValueConverter
    {
        /// <summary>
        /// True when the value differs from the stored pin, or when no pin is stored or the value
        /// is blank. Always false while PindToConnectCheck is off. Comparison uses the value's
        /// ToString, case-sensitive.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return true;

            if (!PinCheck.PindToConnectCheck)
                return false;

            if (PinCheck.PinCheck1 == null) return true;

            if (String.IsNullOrWhiteSpace(PinCheck.PinCheck1.PinCode)) return true;

            if (value == null) return true;

            if (String.IsNullOrWhiteSpace(value.ToString())) return true;

            return value.ToString() != PinCheck.PinCheck1.PinCode;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
