using System;
using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// Every value maps to the same default image. Converting back is not supported.
    /// </summary>
    public class DeviceImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return "img_default.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
