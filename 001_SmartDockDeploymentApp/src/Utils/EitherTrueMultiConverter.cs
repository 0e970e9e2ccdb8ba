using System;
using System.Globalization;
using System.Linq;
using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// Logical OR over bound bools, negated when Inverted.
    /// </summary>
    public class EitherTrueMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Whether to invert the value.
        /// </summary>
        /// <value>
        ///   <c>true</c> if inverted; otherwise, <c>false</c>.
        /// </value>
        public bool Inverted { get; set; }

        /// <summary>
        /// Returns true when any of the values is true (the opposite when inverted).
        /// </summary>
        /// <param name="values">The values produced by the binding sources.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A bool value.</returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Null values, or a target that cannot take a bool, give the false result, which is
            // Inverted itself.
            if (values == null || !(targetType.IsAssignableFrom(typeof(bool))))
            {
                return Inverted ? true : false;
            }
            foreach (object item in values)
            {
                bool value;
                // A non-bool item, null included, stops the scan with the false result. Order
                // therefore matters: [true, "x"] gives true, but ["x", true] gives false.
                if (item is bool boolvalue)
                {
                    value = boolvalue;
                }
                else
                {
                    return (Inverted ? true : false);
                }

                if (value)
                {
                    return !Inverted;
                }
            }

            // Also the result for an empty array.
            return (Inverted ? true : false);
        }

        #region IMultiValueConverter implementation

        /// <summary>
        /// Convert back a true bool to a true value for every target.
        /// </summary>
        /// <returns>An array of true values, or null.</returns>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetTypes">The types to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            bool val;
            if (value is bool boolvalue)
            {
                val = boolvalue;
            }
            else
            {
                return null;
            }

            // Only a true value, with every target accepting bool, converts back, giving true for
            // each target. Anything else gives null.
            if (!targetTypes.Any(t => !t.IsAssignableFrom(typeof(bool))))
            {
                if (val)
                {
                    return targetTypes.Select(t => (object)true).ToArray();
                }
            }
            return null;
        }

        #endregion
    }
}
