using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.Utils
{
    public static class UserInterfaceFunction
    {
        /// <summary>
        /// Shared instance, null until something assigns it.
        /// </summary>
        public static WelcomPageWording WelcomPageWording1;

        /// <summary>
        /// The match is exact and case-sensitive. Any other string, including null, throws
        /// ArgumentException.
        /// </summary>
        public static LayoutOptions ParseLayoutOptions(string option)
        {
            switch (option)
            {
                case "Start": return LayoutOptions.Start;
                case "Center": return LayoutOptions.Center;
                case "End": return LayoutOptions.End;
                case "Fill": return LayoutOptions.Fill;
                case "StartAndExpand": return LayoutOptions.StartAndExpand;
                case "CenterAndExpand": return LayoutOptions.CenterAndExpand;
                case "EndAndExpand": return LayoutOptions.EndAndExpand;
                case "FillAndExpand": return LayoutOptions.FillAndExpand;
                default: throw new System.ArgumentException("無效的 LayoutOptions 字串：" + option);
            }
        }

    }
}
