using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.Utils
{
    public class DoubleToWidthConverter : IValueConverter
    {
        /// <summary>
        /// "GridStar" gives a star width equal to the value and "GridStarInverse" one of 1 minus
        /// the value, both at least 0.01. A numeric parameter scales the value with a floor of 2:
        /// 0.5 and "40" give 20. Otherwise the result is value × 100. Non-double input gives 0.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (value is double doubleValue)
                {
                    if (parameter?.ToString() == "GridStar")
                    {
                        return new GridLength(Math.Max(0.01, doubleValue), GridUnitType.Star);
                    }
                    else if (parameter?.ToString() == "GridStarInverse")
                    {
                        return new GridLength(Math.Max(0.01, 1 - doubleValue), GridUnitType.Star);
                    }
                    else if (parameter != null && double.TryParse(parameter.ToString(), out double param))
                    {
                        return Math.Max(2, doubleValue * param);
                    }
                    else
                    {
                        return doubleValue * 100; // Default to full size if no scaling parameter provided
                    }
                }
                return 0d;
            }
            catch (Exception e)
            {
                return 0d;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
