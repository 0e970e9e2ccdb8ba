using System;
using Microsoft.Maui.Controls;
using SmartDockShared.Models;

namespace SmartDockDeploymentApp.Utils
{
    public class DeviceStatusImageConverter2 : IValueConverter
    {
        public string? DefaultValue { get; set; }
        public string? ActivedValue { get; set; }
        public string? ErrorValue { get; set; }

        /// <summary>
        /// Idle shows a fixed connection image. Unlike the other status converter, Updating shows
        /// DefaultValue here. Failed and AbortError show ErrorValue. Anything else, including a
        /// non-DockStatus value or an exception, shows DefaultValue.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (DefaultValue == null) DefaultValue = "";
                if (ActivedValue == null) ActivedValue = "";
                if (ErrorValue == null) ErrorValue = "";

                if (value == null)
                    return DefaultValue;

                if (value is DockStatus dockStatus)
                {
                    var state = dockStatus.State;

                    // Checked before the switch because the switch maps Offline to DefaultValue.
                    // An Offline dock that is still connected and online shows as connected.
                    if (state == StatusState.Offline && dockStatus.IsConnected && dockStatus.IsOnline)
                    {
                        return ImageofUIHandler.GetImagePath("img_connection_actived.png");
                    }

                    switch (state)
                    {
                        case StatusState.NotInUse: return ImageofUIHandler.GetImagePath("img_connection_actived.png");
                        case StatusState.Upgrading: return DefaultValue;
                        case StatusState.Offline: return DefaultValue;
                        case StatusState.Abnormal: return ErrorValue;
                        case StatusState.Cancelling: return DefaultValue;
                        case StatusState.AbortError: return ErrorValue;
                        default: return DefaultValue;
                    }
                }
                return DefaultValue;
            }
            catch (Exception ex)
            {
                if (DefaultValue == null) DefaultValue = "";
                return DefaultValue;
            }
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            return "";
        }
    }
}
