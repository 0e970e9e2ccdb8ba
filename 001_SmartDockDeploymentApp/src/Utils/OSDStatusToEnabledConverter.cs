using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using SmartDockDeploymentApp.Models;

namespace SmartDockDeploymentApp.Utils
{
    public class OSDStatusToEnabledConverter : IValueConverter
    {
        /// <summary>
        /// Same status rule as the last step of OSDCheckBoxEnableMultiConverter, without the
        /// waiting and responding overrides. Every other status disables.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Dock_OSD_Status status)
            {
                return (status == Dock_OSD_Status.NotSelected ||
                        status == Dock_OSD_Status.Selected);
            }

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
