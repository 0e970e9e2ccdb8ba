using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels;
using SmartDockDeploymentApp.BrandManagerNS;


namespace SmartDockDeploymentApp.Pages
{
    public partial class StartPage : ContentPage
    {
        DateTime datetime = DateTime.Now;
        public StartPage()
        {
            InitializeComponent();
            // These handlers only change colors. The click action comes from the XAML Command
            // bindings.
            GotoMainButton.Pressed += NextStage_Pressed;
            GotoMainButton.Released += NextStage_Released;
            // RefreshButton is also a small button, so please refer to GotoMainButton's logic.
            RefreshButton.Pressed += Refresh_Pressed;
            RefreshButton.Released += Refresh_Released;
            Image_Initial();
            Language_Initial();
            //register the message center for the Home navigation
            MessagingCenter.Subscribe<StartPageViewModel>(this, "NavigateToHome",
                async (sender) =>
                {
                    await NavigateWithRecovery.NavigateWithRecoveryAsync("//Home", "Home");
                });
            // Dispatched so the focus call runs after the constructor returns.
            this.Dispatcher.Dispatch(() => HiddenEntry.Focus());
        }
        private void Image_Initial()
        {
            GotoMainButton.BackgroundColor = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
            RefreshButton.BackgroundColor = Colors.White;
            RefreshButton.TextColor = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
            RefreshButton.BorderColor = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
            Img_Welcome_StartPage.Source = BrandManager.Get_LeftSideBackImg();
        }

        /// <summary>
        /// Language initialization
        /// </summary>
        private void Language_Initial()
        {
            GotoMainButton.Text = App.LocManager["StartPage_Next"];
            RefreshButton.Text = "Refresh";
            StartPageTitle.Text = App.LocManager["StartPage_Title"];
        }

        /// <summary>
        /// Restores full opacity whenever the page reappears. The empty catch absorbs the
        /// NullReferenceException thrown when BindingContext is not a StartPageViewModel.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                (this.BindingContext as StartPageViewModel).LeavePageOpacity = (float)1;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Must restore the same color that Image_Initial sets.
        /// </summary>
        private void NextStage_Released(object sender, EventArgs e)
        {
            (sender as Microsoft.Maui.Controls.Button).BackgroundColor = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
        }
        private void NextStage_Pressed(object sender, EventArgs e)
        {
            (sender as Microsoft.Maui.Controls.Button).BackgroundColor = Color.FromArgb("#005f73");
        }
        private void Refresh_Released(object sender, EventArgs e)
        {
            (sender as Microsoft.Maui.Controls.Button).BackgroundColor = Colors.White;
        }
        private void Refresh_Pressed(object sender, EventArgs e)
        {
            (sender as Microsoft.Maui.Controls.Button).BackgroundColor = Color.FromArgb("#E6E6E6");
        }

        /// <summary>
        /// Fires on both checking and unchecking, and the command gets the item either way.
        /// </summary>
        private void OnCheckBoxCheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                if (checkBox.BindingContext is Custom_IP2 item)
                {
                    if (BindingContext is StartPageViewModel vm)
                    {
                        // The CanExecute check keeps the command from running when it is disabled.
                        if (vm.InterfaceSelectCommand.CanExecute(item))
                        {
                            vm.InterfaceSelectCommand.Execute(item);
                        }
                    }
                }
            }
        }


        private void OnLabelTapped(object sender, EventArgs e)
        {
            // Taps within 200 ms of the previous tap are ignored. The timestamp starts at page
            // construction, so taps in the first 200 ms are dropped too.
            if ((DateTime.Now - datetime).TotalMilliseconds < 200)
                return;
            datetime = DateTime.Now;
            var viewModel = BindingContext as StartPageViewModel;
            if (viewModel != null)
            {
                Custom_IP2 selectedItem = null;
                // Matches the tapped label's text against each IP in InterfaceIPs. If several
                // match, the last one is used.
                foreach (var item in viewModel.InterfaceIPs)
                {
                    if ((sender as Label).Text == item.IP)
                    {
                        selectedItem = item;
                    }
                }
                if (selectedItem != null)
                {
                    // The only action here is setting Selected. The checkbox bound to Selected
                    // then runs OnCheckBoxCheckedChanged, provided Selected raises change
                    // notification.
                    selectedItem.Selected = true;
                }
            }
        }
    }
}
