using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SmartDockDeploymentApp.Models;

namespace SmartDockDeploymentApp.Utils
{
    public class OSDStatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Dock_OSD_Status status)
            {
                // Each listed status has its own color. NotSelected has no case, so it shares the
                // default color with any other status value.
                switch (status)
                {
                    case Dock_OSD_Status.Selected:
                        return Color.FromArgb("#3B82F6");

                    case Dock_OSD_Status.WaitingForResponse:
                        return Color.FromArgb("#F59E0B");

                    case Dock_OSD_Status.DeviceReceived:
                        return Color.FromArgb("#38BDF8");

                    case Dock_OSD_Status.Responded:
                        return Color.FromArgb("#10B981");

                    case Dock_OSD_Status.Error:
                        return Color.FromArgb("#EF4444");

                    case Dock_OSD_Status.Timeout:
                        return Color.FromArgb("#F97316");

                    case Dock_OSD_Status.Deleted:
                        return Color.FromArgb("#94A3B8");

                    default:
                        return Color.FromArgb("#64748B");
                }
            }

            // A value that is not a status, including null, renders transparent rather than with
            // the default status color.
            return Colors.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
