using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.Utils
{
    public static class ImageofUIHandler
    {
        /// <summary>
        /// Returns the file name unchanged and does no path lookup.
        /// </summary>
        public static string GetImagePath(string imageFileName)
        {
            return imageFileName;
        }
    }
}
