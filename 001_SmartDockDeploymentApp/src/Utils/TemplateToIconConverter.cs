using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using SmartDockDeploymentApp.Models;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// Every unmatched path falls back to template_custom.png, so the binding always gets an image
    /// name, even for null or unknown values.
    /// </summary>
    public class TemplateToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is OSDTemplateType type)
            {
                switch (type)
                {
                    case OSDTemplateType.Invitation:
                        return "template_invitation.png";
                    case OSDTemplateType.Notification:
                        return "template_info.png";
                    case OSDTemplateType.Voting:
                        return "template_voting.png";
                    case OSDTemplateType.Custom:
                        return "template_custom.png";
                    default:
                        return "template_custom.png";
                }
            }
            return "template_custom.png";
        }

        /// <summary>
        /// One-way only: binding back to the source throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
