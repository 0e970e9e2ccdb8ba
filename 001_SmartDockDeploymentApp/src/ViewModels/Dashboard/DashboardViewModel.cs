using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartDockDeploymentApp.Utils;

namespace SmartDockDeploymentApp.ViewModels.Dashboard
{
    public partial class DashboardViewModel : AuthorizedBaseViewModel, IQueryAttributable
    {
        DateTime DateTime_Loaded;

        [ObservableProperty]
        public float? leavePageOpacity;

	
        public DashboardViewModel()
        {
            
            Btn_Color = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
            ImgLogo_Margin = UserInterfaceFunction.WelcomPageWording1.Img_Logo_Margin;
            ImgLogo_Height = UserInterfaceFunction.WelcomPageWording1.ImgLogo_Height;
            ImgLogo_Width = UserInterfaceFunction.WelcomPageWording1.ImgLogo_Width;
            // Loads the strings here so the error alert has text before any tap.
            Language_Initial();
        }
        /// <summary>
        /// Shows the buttons, restores full opacity after an earlier fade, and stamps the time the
        /// tap guards measure from.
        /// </summary>
        public async void Loadede()
        {
            PageButtonVisble = true;
            LeavePageOpacity = 1;
            DateTime_Loaded = DateTime.Now;
            
            PageButtonVisble = true;
        }



        public override void Dispose()
        {
            base.Dispose();
        }

        [ObservableProperty]
        private int imgLogo_Height;

        [ObservableProperty]
        private int imgLogo_Width;

        [ObservableProperty]
        private Thickness imgLogo_Margin;

        [ObservableProperty]
        public bool? pageButtonVisble;

        [ObservableProperty]
        public Color btn_Color;

        string navigationErrorString = "";
        string oKString = "";

        void Language_Initial()
        {
            //offline message
            navigationErrorString = App.LocManager["DevicePage_NavigationError"];
            oKString = App.LocManager["WelcomPage_OK"];
           

        }


        void IQueryAttributable.ApplyQueryAttributes(IDictionary<string, object> query)
        {
        }
        bool gotoAsyncing = false;

        [RelayCommand]
        private async Task GotoDevicePageAsync()
        {
            // Ignores taps within 0.5 s of the load time. Before Loadede runs, the time is the
            // default value, so nothing is blocked.
            if ((DateTime.Now - DateTime_Loaded).TotalSeconds < 0.5)
                return;
            // The flag is set before the first await, so a second tap during the fade returns
            // here.
            if (gotoAsyncing)
                return;

            gotoAsyncing = true;
           
            PageButtonVisble = false;
            await DisappearPage();
            try
            {
                MessagingCenter.Send<DashboardViewModel>(this, "NavigateToHome");

            }
            catch (Exception ex)
            {

            }
            finally
            {
               
                gotoAsyncing = false;
                PageButtonVisble = true;
                await DisappearPage();

            }
        }

        [RelayCommand]
        private async Task GotoFWPageAsync()
        {
            if ((DateTime.Now - DateTime_Loaded).TotalSeconds < 0.5)
                return;
            if (gotoAsyncing)
                return;

            gotoAsyncing = true;
           
            PageButtonVisble = false;
            await DisappearPage();
            try
            {
                MessagingCenter.Send<DashboardViewModel>(this, "NavigateToFWUpgradePage");

            }
            catch (Exception ex)
            {

            }
            finally
            {
                gotoAsyncing = false;
                PageButtonVisble = true;
                await DisappearPage();

            }
        }

        [RelayCommand]
        private async Task GotoSettingPageAsync()
        {
            if ((DateTime.Now - DateTime_Loaded).TotalSeconds < 0.5)
                return;
            if (gotoAsyncing)
                return;

            gotoAsyncing = true;

            PageButtonVisble = false;
            await DisappearPage();
            try
            {
                MessagingCenter.Send<DashboardViewModel>(this, "NavigateToSettingPage");

            }
            catch (Exception ex)
            {

            }
            finally
            {
                gotoAsyncing = false;
                PageButtonVisble = true;
                await DisappearPage();

            }
        }

        [RelayCommand]
        private async Task GotoOSDPageAsync()
        {
            // This page waits only 0.1 s after load instead of 0.5 s.
            if ((DateTime.Now - DateTime_Loaded).TotalSeconds < 0.1f)
                return;
            if (gotoAsyncing)
                return;
            gotoAsyncing = true;
          
            PageButtonVisble = false;
            await DisappearPage();
            // Unlike the other pages, the flag is cleared before sending, and the buttons stay
            // hidden afterwards.
            gotoAsyncing = false;
            try
            {
                MessagingCenter.Send<DashboardViewModel>(this, "NavigateToOSDPage");

            }
            catch (Exception ex)
            {
                // The alert is raised on the main thread, using the strings loaded in
                // Language_Initial.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await Shell.Current.CurrentPage.DisplayAlert(navigationErrorString, ex.Message, oKString);
                });
            }
        }


        async Task DisappearPage()
        {

            DateTime dateTime_Start = DateTime.Now;
            int _delay = 20;
            float _sec = 0.15f;
            // Opacity removed per step: 1 / (0.15 s / 0.02 s) = 1/7.5 ≈ 0.133, so about 8 steps of
            // 20 ms each.
            float scale = 1 / (_sec / (_delay / 1000f));

            // i runs 1, 0.867, … 0.067; the next step drops below zero and ends the loop.
            for (float i = 1; i >= 0; i -= scale)
            {
                // Caps the whole fade at 1.15 s; if the delays run long, it jumps straight to 0
                // instead of finishing the steps.
                if ((DateTime.Now - dateTime_Start).TotalSeconds > (_sec + 1))
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        LeavePageOpacity = 0;
                    });
                    break;
                }
                // Each value is offset by 0.05 and clamped at 0, so the first step already dims to
                // 0.95. f is declared inside the loop so each queued lambda keeps its own value.
                float f = Math.Max(0, i - (1f / 20f));
                // The opacity is bound to the page, so the setter is posted to the main thread and
                // not awaited.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    LeavePageOpacity = f;
                });
                await Task.Delay(_delay);
            }



            await Task.Delay(10);

        }


        async Task BatchControlAsync()
        {

        }

        async Task ExportCSVAsync()
        {
        }

        async Task DeleteDeviceAsync()
        {
        }

        async Task AddDeviceAsync()
        {

        }
    }
}
