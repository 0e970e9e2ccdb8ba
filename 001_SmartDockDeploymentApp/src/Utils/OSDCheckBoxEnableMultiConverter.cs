using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using SmartDockDeploymentApp.Models;

namespace SmartDockDeploymentApp.Utils
{
    public class OSDCheckBoxEnableMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Expects IsWaiting, IsResponding and Status in that order. Fewer than three values or any
        /// wrong type disables. Waiting overrides responding, and responding overrides status.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 3)
                return false;

            // values[0]: IsWaiting (bool)
            // values[1]: IsResponding (bool)
            // values[2]: Status (Dock_OSD_Status)

            if (!(values[0] is bool isWaiting) || !(values[1] is bool isResponding) || !(values[2] is Dock_OSD_Status status))
                return false;

            if (isWaiting)
                return true;

            if (isResponding)
                return false;

            // Allow when Unselected or Selected
            return status == Dock_OSD_Status.NotSelected || status == Dock_OSD_Status.Selected;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
