using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.Utils
{
    public class WinnerToIconConverter : IValueConverter
    {
        /// <summary>
        /// With the "ToggleText" parameter this returns the show-all button label. Otherwise true
        /// gives the trophy and anything else the placeholder.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Handle Meta Toggle Text
                if (parameter?.ToString() == "ToggleText")
                {
                    return value is bool showAll && showAll ? "Show Top 4" : "Show All";
                }

                // Handle Winner Icon
                if (value is bool isFirst && isFirst)
                {
                    return "🏆";
                }

                // Default Placeholder for other ranks
                return "🔘";
            }
            catch (Exception)
            {
                // Any exception falls back to the placeholder icon.
                return "🔘";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
