using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.Utils
{
    public class DoubleToIntConverter : IValueConverter
    {
        /// <summary>
        /// Only ints are converted: to text when the target is string, otherwise to double. Other
        /// values pass through unchanged.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int intValue)
                // 如果是 Int32 型別就直接作為 Double 返回
                return targetType == typeof(string) ? intValue.ToString() : (double)intValue;

            return value;
        }

        /// <summary>
        /// Math.Round uses banker's rounding, so 2.5 gives 2 and 3.5 gives 4. Unparsable input
        /// gives 0.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double doubleValue)
                return (int)Math.Round(doubleValue);

            if (value is string stringValue && double.TryParse(stringValue, out double parsedValue))
                return (int)Math.Round(parsedValue);
            
            return 0;
        }
    }
}
