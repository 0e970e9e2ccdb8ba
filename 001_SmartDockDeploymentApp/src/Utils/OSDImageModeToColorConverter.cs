using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SmartDockDeploymentApp.Models;

namespace SmartDockDeploymentApp.Utils
{
    public class OSDImageModeToColorConverter : IValueConverter
    {
        /// <summary>
        /// parameter must be an OSDImageSourceMode member name given as a string. A missing or
        /// unparseable parameter, or a value that is not a mode, gives the unselected color.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is OSDImageSourceMode currentMode)
            {
                // parameter holds the mode this button represents
                if (parameter is string paramStr && Enum.TryParse<OSDImageSourceMode>(paramStr, out var targetMode))
                {
                    // Only the button whose parameter matches the current mode gets the highlight
                    // color.
                    return currentMode == targetMode
                        ? Color.FromArgb("#CADEFF")
                        : Color.FromArgb("#EDF2F5");
                }
            }

            return Color.FromArgb("#EDF2F5");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
