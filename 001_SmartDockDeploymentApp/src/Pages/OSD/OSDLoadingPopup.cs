using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Maui.Views;
namespace SmartDockDeploymentApp.Pages.OSD;

    public partial class OSDLoadingPopup : CommunityToolkit.Maui.Views.Popup
    {
        public OSDLoadingPopup()
        {
            InitializeComponent();

            // Animate gear spin
            this.Opened += async (s, e) =>
            {
                IconLabel.RotateTo(720, 1200, Easing.CubicInOut);

                // 320 border width minus 30 padding each side gives 260.
                var targetWidth = 260d;
                new Animation(v => ProgressBarFill.WidthRequest = v, 0, targetWidth)
                    .Commit(ProgressBarFill, "LoadingProgress", 16, 1000, Easing.CubicOut, (v, c) => 
                    {
                        // ContinueWith runs off the UI thread, so Close(true) is marshalled back;
                        // closing lands about 1100 ms after opening.
                        _ = Task.Delay(100).ContinueWith(_ => MainThread.BeginInvokeOnMainThread(() => Close(true)));
                    });
                
                // "Ready!" appears at 700 ms, before the 1000 ms bar completes.
                await Task.Delay(400);
                StatusLabel.Text = "Rendering graphics...";
                await Task.Delay(300);
                StatusLabel.Text = "Ready!";
            };
        }
    }
