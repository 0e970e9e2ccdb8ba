using System;
using Microsoft.Maui.Controls;
using SmartDockShared.Models;

namespace SmartDockDeploymentApp.Utils
{
    public class DeviceStatusImageConverter : IValueConverter
    {
        public string? DefaultValue { get; set; }
        public string? ActivedValue { get; set; }
        public string? ErrorValue { get; set; }

        /// <summary>
        /// Null settings become "" so the returned value is never null. Idle and Updating show a
        /// fixed active image, not ActivedValue. Failed and AbortError show ErrorValue. Anything
        /// else, including a non-DockStatus value or an exception, shows DefaultValue.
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
                    switch (dockStatus.State)
                    {
                        case StatusState.NotInUse: return ImageofUIHandler.GetImagePath("img_enable_actived.png");
                        case StatusState.Upgrading: return ImageofUIHandler.GetImagePath("img_enable_actived.png");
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
                return DefaultValue;
            }
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            return "";
        }
    }
}
