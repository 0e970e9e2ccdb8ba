using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using SmartDockDeploymentApp.Models;

namespace SmartDockDeploymentApp.Utils
{
    public class TaskStatusToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TaskStatusEnum status)
            {
                // Every status other than Progress, including no-task states, shows "FINISHED".
                return status == TaskStatusEnum.Progress ? "IN PROGRESS" : "FINISHED";
            }
            // Null or non-enum input yields empty text.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
