using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.Utils
{
    public class InvertedBoolConverter : IValueConverter
    {
        /// <summary>
        /// Non-bool input, including null, passes through unchanged. ConvertBack throws, so only
        /// one-way bindings can use this converter.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return !boolValue;
            }
            
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
