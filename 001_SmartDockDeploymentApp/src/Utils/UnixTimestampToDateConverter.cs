using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.Utils
{
    public class UnixTimestampToDateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed int is accepted. Long values, zero and negatives give an empty string.
            if (value is int unixTimestamp && unixTimestamp > 0)
            {
                var dateTime = DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).LocalDateTime;
                // Shown in local time, with month and day not zero-padded and a 24-hour clock.
                return dateTime.ToString("yyyy/M/d HH:mm");
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
