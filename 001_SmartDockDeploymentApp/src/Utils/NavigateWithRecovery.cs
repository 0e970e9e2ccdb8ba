using System.Threading.Tasks;
using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.Utils
{
    public static class NavigateWithRecovery
    {
        /// <summary>
        /// A page's tab buttons: when its view model sends <paramref name="message"/>, Shell goes to the route.
        /// </summary>
        public static void Subscribe<TViewModel>(object page, string message, string route, string shellRoute) where TViewModel : class
        {
            MessagingCenter.Subscribe<TViewModel>(page, message, async (sender) =>
            {
                await MainThread.InvokeOnMainThreadAsync(() => NavigateWithRecoveryAsync(route, shellRoute));
            });
        }

        public static async Task NavigateWithRecoveryAsync(string route, string shellRoute)
        {
            await Task.Delay(30);
                    
            // On failure the whole Shell is rebuilt and navigation retried once. If that also
            // fails, an alert is shown and the process exits.
            try {
                await Shell.Current.GoToAsync(route);
            }
            catch(Exception) {
                    
                await Task.Delay(200);
                        
                try {
                    await MainThread.InvokeOnMainThreadAsync(async () => {
                        // The old page's handler is disconnected before the page is replaced.
                        if (Application.Current.MainPage != null) Application.Current.MainPage.Handler?.DisconnectHandler();

                        Application.Current.MainPage = new AppShell();
                        var recoveryTimeoutMs = 0;
                        // Waits up to 3000 ms, in 50 ms steps, for the new Shell to get a handler.
                        // After the timeout, navigation is tried anyway.
                        while (Shell.Current?.Handler == null && recoveryTimeoutMs < 3000) {
                            await Task.Delay(50);
                            recoveryTimeoutMs += 50;
                        }

                        // Navigate again on the new Shell instance
                       await Shell.Current.GoToAsync(route);
                    });
                }
                catch (Exception e) {
                    await Shell.Current.CurrentPage.DisplayAlert("", "System components are abnormal. The application will now close. " + e.Message, "ok");
                    // Exits with code 0 after the alert is dismissed.
                    System.Environment.Exit(0);
                }
            }
        }
    }
}
