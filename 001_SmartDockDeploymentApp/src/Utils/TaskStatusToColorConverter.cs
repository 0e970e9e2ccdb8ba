using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SmartDockDeploymentApp.Models;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// Gives Progress blue, End green and every other status gray. Null or non-enum values get
    /// Transparent.
    /// </summary>
    public class TaskStatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TaskStatusEnum status)
            {
                switch (status)
                {
                    case TaskStatusEnum.Progress: 
                        return Color.FromArgb("#3B82F6"); // Primary Blue
                    case TaskStatusEnum.End: 
                        return Color.FromArgb("#10B981"); // Success Green
                    default: 
                        return Color.FromArgb("#64748B"); // Neutral Gray (for no_task)
                }
            }
            return Colors.Transparent;
        }
        /// <summary>
        /// One-way only: binding back to the source throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
