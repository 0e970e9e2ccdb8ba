using SmartDockDeploymentApp.ViewModels.Dashboard;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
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
