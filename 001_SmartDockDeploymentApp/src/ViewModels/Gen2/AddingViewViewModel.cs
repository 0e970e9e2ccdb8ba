using SmartDockDeploymentApp.ViewModels.Dashboard;
using SmartDockDeploymentApp.Models.Addings;
using SmartDockDeploymentApp.Database;
using SmartDockDeploymentApp.Repository;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SmartDockDeploymentApp.Models.FirmwareVersion;
using SmartDockDeploymentApp.ViewModels.AddingItem;
using SmartDockDeploymentApp.Utils;

namespace SmartDockDeploymentApp.ViewModels.Gen2
{
    public partial class AddingViewViewModel : AuthorizedBaseViewModel
    {
        /// <summary>
        /// Holds no state or commands of its own; anything bound here comes from
        /// AuthorizedBaseViewModel.
        /// </summary>
        public AddingViewViewModel()
        {
            
        }
    }
}
