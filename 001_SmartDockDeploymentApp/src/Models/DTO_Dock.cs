using SmartDockDeploymentApp.ViewModels.Device;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartDockDeploymentApp.Models
{
    public enum OSDTemplateType
    {
        /// <summary>
        /// None comes first, so an unassigned OSDTemplateType field defaults to it.
        /// </summary>
        None,
        Voting,
        Notification,
        Invitation,
        Custom
    }

    public enum OSDImageSourceMode
    {
        AppLoaded,   // 由应用程序加载（只有 ImagePath）
        DockBuiltIn  // 使用 Dock 内置图片（只有 ImageUri）
    }
}
