using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// Always returns white, whatever the bound value is. ConvertBack returns an empty string
    /// instead of throwing.
    /// </summary>
    public class DeviceImageBackgroundConverter : IValueConverter
    {
        private static readonly Color White = Color.FromArgb("#FFFFFF");

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return White;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return "";
        }
    }
}
