using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// Yields true only when every value is a boolean true. A null, a non-boolean or a false yields
    /// false. An empty array yields true.
    /// </summary>
    public class AllTrueMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null)
                return false;
            foreach (var item in values)
            {
                if (item is bool booleanValue)
                {
                    if (!booleanValue)
                        return false;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
