using CommunityToolkit.Maui.Alerts;
using Realms;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using SmartDockDeploymentApp.ViewModels.Device;

namespace SmartDockDeploymentApp.Pages.Dashboard
{
    public partial class DashboardPage : ContentPage
    {
        #region
        private FWUpdateTimesPopPage fWUpdateTimesPopPage;
        private EnergySavedInfoPopPage energySavedInfoPopPage;
        private SKColor Color_Blue = SKColor.Parse("#4472C7");
        private SKColor Color_Orange = SKColor.Parse("#ED7D31");
        private SKColor Color_Green = SKColor.Parse("#70AD47");
        private SKColor Color_Gray = SKColor.Parse("#A5A5A5");
        private SKColor Color_Yellow = SKColor.Parse("#FFBF03");
        /// <summary>
        /// Each colour array is indexed two ways. The legend swatches use the DatabaseConfig enum
        /// index, and the pie charts use slice position i. Legend and chart agree only while the
        /// view model's Values_* arrays list their counts in the same order as the enum.
        /// </summary>
        public SKColor[] Colors_Dashboard_PowerUseStatus;
        public SKColor[] Colors_Dashboard_PortStatus;
        public SKColor[] Colors_Dashboard_FirmwareStatus;
        public SKColor[] Colors_Dashboard_USBDeviceClass;
        public SKColor[] Colors_Dashboard_USBType;
        #endregion
        public DashboardPage()
        {
            #region 初始化
            InitializeComponent();
            BindingContext = App.DeviceViewModel1;
            if (BindingContext != null)
            {
                // Subscriptions are made only when the binding context is a DevicesViewModel.
                // Otherwise the charts never receive redraw requests.
                if (BindingContext is DevicesViewModel viewModel)
                {
                    CanvasView_Initial(viewModel);

                    //FWUpdateTimesPopPage 觸發事件
                    viewModel.FWUpdateTimesPopPageEvent += FWUpdateTimesPopPageEvent;
                    viewModel.EnergySavedPopPageEvent += EnergySavedPopPageEvent;
                    viewModel.EnergySavedClosePageEvent += DeviceViewModel1_EnergySavedClosePageEvent;
                }
            }
            // Colours are assigned last and outside the view-model check, so legends get their
            // colours even without a DevicesViewModel. A paint before this point would throw on
            // the null array's Length inside the try and leave the canvas white.
            Color_Initial();
            #endregion
        }

        #region Event
        /// <summary>
        /// The dashboard work runs from page load until OnDisappearing calls Dispose_DashboardPage.
        /// </summary>
        private void OnPage_Loaded(object sender, EventArgs e)
        {
            ((DevicesViewModel)BindingContext).LoadedeDashboard();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ((DevicesViewModel)BindingContext).Dispose_DashboardPage();

        }
        /// <summary>
        /// A picked day goes to the view model and its date command; the day the view model shows
        /// (bound one way) is no pick.
        /// </summary>
        private void OnStartDateSelected(object sender, DateChangedEventArgs e)
        {
            if (BindingContext is DevicesViewModel viewModel && e.NewDate is DateTime date && viewModel.StartDate.Date != date.Date)
            {
                viewModel.StartDate = date;
                viewModel.StartDatePickerSelectedCommand.Execute(null);
            }
        }
        private void OnEndDateSelected(object sender, DateChangedEventArgs e)
        {
            if (BindingContext is DevicesViewModel viewModel && e.NewDate is DateTime date && viewModel.EndDate.Date != date.Date)
            {
                viewModel.EndDate = date;
                viewModel.EndDatePickerSelectedCommand.Execute(null);
            }
        }
        /// <summary>
        /// Each change event is tied to its own canvas, so a change redraws only that chart.
        /// </summary>
        private void CanvasView_Initial(DevicesViewModel viewModel)
        {
            #region
            viewModel.PropertyChanged_PowerUseStatus += DashboardPage_PropertyChanged_PowerUseStatus;
            viewModel.PropertyChanged_USB += DashboardPage_PropertyChanged_USB;
            viewModel.PropertyChanged_Display += DashboardPage_PropertyChanged_Display;
            viewModel.PropertyChanged_Audio += DashboardPage_PropertyChanged_Audio;
            viewModel.PropertyChanged_Ethernet += DashboardPage_PropertyChanged_Ethernet;
            viewModel.PropertyChanged_FirmwareInfor += DashboardPage_PropertyChanged_FirmwareInfor;
            viewModel.PropertyChanged_USBClass += DashboardPage_PropertyChanged_USBClass;
            viewModel.PropertyChanged_USBVendor += DashboardPage_PropertyChanged_USBVendor;
            viewModel.PropertyChanged_USBVendorXClass += DashboardPage_PropertyChanged_USBVendorXClass;
            #endregion
        }
        private void Color_Initial()
        {
            #region 
            //PowerUseStatus
            Colors_Dashboard_PowerUseStatus = new SKColor[]{
                Color_Blue, Color_Orange,
                Color_Green,Color_Gray 
            };
            // Each legend swatch takes the colour at its status's enum index, the same slot its
            // pie slice uses.
            BN_PowerColor_Inuse.Color = Colors_Dashboard_PowerUseStatus[(int)DatabaseConfig.PowerUseStatus_Index.InUsed].ToMauiColor();
            BN_PowerColor_NotInuse.Color = Colors_Dashboard_PowerUseStatus[(int)DatabaseConfig.PowerUseStatus_Index.Not_InUsed].ToMauiColor();
            BN_PowerColor_PowerOff.Color = Colors_Dashboard_PowerUseStatus[(int)DatabaseConfig.PowerUseStatus_Index.PowerOff].ToMauiColor();
            BN_PowerColor_Offline.Color = Colors_Dashboard_PowerUseStatus[(int)DatabaseConfig.PowerUseStatus_Index.Offline].ToMauiColor();

            //USBPortStatus
            Colors_Dashboard_PortStatus = new SKColor[]{
                Color_Blue, Color_Orange,
                Color_Gray,Color_Green 
            };
            // One colour per status serves all four port legends, because the USB, display, audio
            // and Ethernet charts all paint from Colors_Dashboard_PortStatus.
            BN_USBPortColor_Inuse.Color = BN_DisplayPortColor_Inuse.Color =
             BN_AudioPortColor_Inuse.Color = BN_EthernetPortColor_Inuse.Color = Colors_Dashboard_PortStatus[(int)DatabaseConfig.PortStatus_Index.InUse].ToMauiColor();
            BN_USBPortColor_NotInuse.Color = BN_DisplayPortColor_NotInuse.Color =
            BN_AudioPortColor_NotInuse.Color = BN_EthernetPortColor_NotInuse.Color = Colors_Dashboard_PortStatus[(int)DatabaseConfig.PortStatus_Index.Not_InUse].ToMauiColor();
            BN_USBPortColor_Offline.Color = BN_DisplayPortColor_Offline.Color =
           BN_AudioPortColor_Offline.Color = BN_EthernetPortColor_Offline.Color = Colors_Dashboard_PortStatus[(int)DatabaseConfig.PortStatus_Index.Offline].ToMauiColor();
            BN_USBPortColor_NotSupport.Color = BN_DisplayPortColor_NotSupport.Color =
           BN_AudioPortColor_NotSupport.Color = BN_EthernetPortColor_NotSupport.Color = Colors_Dashboard_PortStatus[(int)DatabaseConfig.PortStatus_Index.NotSupport].ToMauiColor();


            //FirmwareStatus
            Colors_Dashboard_FirmwareStatus = new SKColor[]
            { 
                Color_Blue, Color_Orange,
                Color_Gray
            };
            // The three firmware states map to three colours. FWPackage_NotAvailable's index must
            // stay below three.
            BN_FWColor_Uptodate.Color = Colors_Dashboard_FirmwareStatus[(int)DatabaseConfig.FirmwareStatus_Index.Uptodate].ToMauiColor();
            BN_FWColor_NotUpttodate.Color = Colors_Dashboard_FirmwareStatus[(int)DatabaseConfig.FirmwareStatus_Index.NotUptodate].ToMauiColor();
            BN_FWColor_NoPackage.Color = Colors_Dashboard_FirmwareStatus[(int)DatabaseConfig.FirmwareStatus_Index.FWPackage_NotAvailable].ToMauiColor();
            // Orange comes first here, so the Type-C and Type-A swatches take their colours from
            // USBType_Index rather than from the order used in the other arrays.
            Colors_Dashboard_USBType = new SKColor[]{
                Color_Orange, Color_Blue
            };
            BN_USBC2Color.Color = Colors_Dashboard_USBType[(int)DatabaseConfig.USBType_Index.TYPE_C].ToMauiColor();
            BN_USBA2Color.Color = Colors_Dashboard_USBType[(int)DatabaseConfig.USBType_Index.TYPE_A].ToMauiColor();
            #endregion
        }
        /// <summary>
        /// Handlers only invalidate. The paint handler reads the current Values_* from the view
        /// model, so a data change needs no other link to its redraw.
        /// </summary>
        private void DashboardPage_PropertyChanged_PowerUseStatus(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            #region PowerUseStatus
            canvasView_PowerUseStatus.InvalidateSurface();
            #endregion
        }
        private void DashboardPage_PropertyChanged_USB(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            #region USB
            canvasView_USB.InvalidateSurface();
            #endregion
        }
        private void DashboardPage_PropertyChanged_Display(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            #region Display
            canvasView_Display.InvalidateSurface();
            #endregion
        }
        private void DashboardPage_PropertyChanged_Audio(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            #region Audio
            canvasView_Audio.InvalidateSurface();
            #endregion
        }
        private void DashboardPage_PropertyChanged_Ethernet(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            #region Ethernet
            canvasView_Ethernet.InvalidateSurface();
            #endregion
        }
        private void DashboardPage_PropertyChanged_FirmwareInfor(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            #region FirmwareInfo
            canvasView_FirmwareInfor.InvalidateSurface();
            #endregion
        }
        private void DashboardPage_PropertyChanged_USBClass(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            canvasView_USBClass.InvalidateSurface();
        }

        private void DashboardPage_PropertyChanged_USBVendor(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            #region USB_Vendor
            canvasView_USBVendor.InvalidateSurface();
            #endregion
        }
        private void DashboardPage_PropertyChanged_USBVendorXClass(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            canvasView_USBVendorXClass.InvalidateSurface();
        }

        private void OnCanvasViewPaintSurface_PowerUseStatus(object sender, SKPaintSurfaceEventArgs e)
        {
            // Any exception during drawing is swallowed, and the canvas keeps whatever was drawn
            // before it.
            try
            {
                SKCanvas canvas = e.Surface.Canvas;
                // Clearing comes before any early return, so an empty, zero-total or failed draw
                // shows a blank white chart instead of the previous frame.
                canvas.Clear(SKColors.White);

                var info = e.Info;
                float width = info.Width;
                float height = info.Height;
                // e.Info is in pixels. A zero-sized surface has nothing to draw.
                if (width <= 0 || height <= 0) return;
                // This leaves a 10-pixel margin inside the shorter side. For a 300×200 pixel
                // surface the radius is 90 and the centre is (150, 100).
                float radius = Math.Min(width, height) / 2 - 10;
                SKPoint center = new SKPoint(width / 2, height / 2);
                if (BindingContext is not DevicesViewModel viewModel) return;

                float[] values = viewModel.Values_PowerUseStatus;
                // More values than colours would index past the colour array, so the chart is
                // skipped. Fewer values are drawn with the leading colours.
                if (values == null || values.Length == 0 || values.Length > Colors_Dashboard_PowerUseStatus.Length) return;

                float total = 0;
                foreach (var v in values) total += v;
                // A zero total would make every sweep NaN, so an all-zero chart stays blank.
                if (total == 0) return;
                // SkiaSharp measures angles clockwise from 3 o'clock, so -90 starts the first
                // slice at 12 o'clock.
                float startAngle = -90;
                for (int i = 0; i < values.Length; i++)
                {
                    // This is each slice's share of 360 degrees. Values {3, 1, 0, 0} give a total
                    // of 4 and sweeps of 270, 90, 0 and 0. The first slice ends at 180, where the
                    // second begins.
                    float sweepAngle = (values[i] / total) * 360;
                    // The paint is disposed at the end of each iteration, so there is one native
                    // paint per slice.
                    using var paint = new SKPaint
                    {
                        Style = SKPaintStyle.Fill,
                        Color = Colors_Dashboard_PowerUseStatus[i],
                        IsAntialias = true
                    };
                    // useCenter true closes the arc to the centre, giving a filled wedge instead
                    // of a band.
                    canvas.DrawArc(
                        new SKRect(center.X - radius, center.Y - radius, center.X + radius, center.Y + radius),
                        startAngle, sweepAngle, true, paint
                    );
                    // Slices follow one another clockwise. After the last slice the angle has
                    // reached 270, a full circle from -90.
                    startAngle += sweepAngle;
                }
            }
            catch
            {
                // 忽略例外
            }
        }
        /// <summary>
        /// This draws the same way as the power chart, but with the port-status colours. Values_USB
        /// must follow PortStatus_Index order.
        /// </summary>
        private void OnCanvasViewPaintSurface_USB(object sender, SKPaintSurfaceEventArgs e)
        {
            try
            {
                SKCanvas canvas = e.Surface.Canvas;
                canvas.Clear(SKColors.White);

                var info = e.Info;
                float width = info.Width;
                float height = info.Height;
                if (width <= 0 || height <= 0) return;
                float radius = Math.Min(width, height) / 2 - 10;
                SKPoint center = new SKPoint(width / 2, height / 2);
                if (BindingContext is not DevicesViewModel viewModel) return;

                float[] values = viewModel.Values_USB;
                if (values == null || values.Length == 0 || values.Length > Colors_Dashboard_PortStatus.Length) return;

                float total = 0;
                foreach (var v in values) total += v;
                if (total == 0) return;
                float startAngle = -90;
                for (int i = 0; i < values.Length; i++)
                {
                    float sweepAngle = (values[i] / total) * 360;
                    using var paint = new SKPaint
                    {
                        Style = SKPaintStyle.Fill,
                        Color = Colors_Dashboard_PortStatus[i],
                        IsAntialias = true
                    };
                    canvas.DrawArc(
                        new SKRect(center.X - radius, center.Y - radius, center.X + radius, center.Y + radius),
                        startAngle, sweepAngle, true, paint
                    );
                    startAngle += sweepAngle;
                }
            }
            catch
            {
                // 忽略例外
            }
        }
        /// <summary>
        /// This matches the USB chart and shares its colours, so Values_Display must follow
        /// PortStatus_Index order as well.
        /// </summary>
        private void OnCanvasViewPaintSurface_Display(object sender, SKPaintSurfaceEventArgs e)
        {
            try
            {
                SKCanvas canvas = e.Surface.Canvas;
                canvas.Clear(SKColors.White);

                var info = e.Info;
                float width = info.Width;
                float height = info.Height;
                if (width <= 0 || height <= 0) return;
                float radius = Math.Min(width, height) / 2 - 10;
                SKPoint center = new SKPoint(width / 2, height / 2);
                if (BindingContext is not DevicesViewModel viewModel) return;

                float[] values = viewModel.Values_Display;
                if (values == null || values.Length == 0 || values.Length > Colors_Dashboard_PortStatus.Length) return;

                float total = 0;
                foreach (var v in values) total += v;
                if (total == 0) return;
                float startAngle = -90;
                for (int i = 0; i < values.Length; i++)
                {
                    float sweepAngle = (values[i] / total) * 360;
                    using var paint = new SKPaint
                    {
                        Style = SKPaintStyle.Fill,
                        Color = Colors_Dashboard_PortStatus[i],
                        IsAntialias = true
                    };
                    canvas.DrawArc(
                        new SKRect(center.X - radius, center.Y - radius, center.X + radius, center.Y + radius),
                        startAngle, sweepAngle, true, paint
                    );
                    startAngle += sweepAngle;
                }
            }
            catch
            {
                // 忽略例外
            }
        }
        /// <summary>
        /// This matches the USB chart and shares its colours, so Values_Audio must follow
        /// PortStatus_Index order.
        /// </summary>
        private void OnCanvasViewPaintSurface_Audio(object sender, SKPaintSurfaceEventArgs e)
        {
            try
            {
                SKCanvas canvas = e.Surface.Canvas;
                canvas.Clear(SKColors.White);

                var info = e.Info;
                float width = info.Width;
                float height = info.Height;
                if (width <= 0 || height <= 0) return;
                float radius = Math.Min(width, height) / 2 - 10;
                SKPoint center = new SKPoint(width / 2, height / 2);
                if (BindingContext is not DevicesViewModel viewModel) return;

                float[] values = viewModel.Values_Audio;
                if (values == null || values.Length == 0 || values.Length > Colors_Dashboard_PortStatus.Length) return;

                float total = 0;
                foreach (var v in values) total += v;
                if (total == 0) return;
                float startAngle = -90;
                for (int i = 0; i < values.Length; i++)
                {
                    float sweepAngle = (values[i] / total) * 360;
                    using var paint = new SKPaint
                    {
                        Style = SKPaintStyle.Fill,
                        Color = Colors_Dashboard_PortStatus[i],
                        IsAntialias = true
                    };
                    canvas.DrawArc(
                        new SKRect(center.X - radius, center.Y - radius, center.X + radius, center.Y + radius),
                        startAngle, sweepAngle, true, paint
                    );
                    startAngle += sweepAngle;
                }
            }
            catch
            {
                // 忽略例外
            }
        }

        /// <summary>
        /// This matches the USB chart and shares its colours, so Values_Ethernet must follow
        /// PortStatus_Index order.
        /// </summary>
        private void OnCanvasViewPaintSurface_Ethernet(object sender, SKPaintSurfaceEventArgs e)
        {
            try
            {
                SKCanvas canvas = e.Surface.Canvas;
                canvas.Clear(SKColors.White);

                var info = e.Info;
                float width = info.Width;
                float height = info.Height;
                if (width <= 0 || height <= 0) return;
                float radius = Math.Min(width, height) / 2 - 10;
                SKPoint center = new SKPoint(width / 2, height / 2);
                if (BindingContext is not DevicesViewModel viewModel) return;

                float[] values = viewModel.Values_Ethernet;
                if (values == null || values.Length == 0 || values.Length > Colors_Dashboard_PortStatus.Length) return;

                float total = 0;
                foreach (var v in values) total += v;
                if (total == 0) return;
                float startAngle = -90;
                for (int i = 0; i < values.Length; i++)
                {
                    float sweepAngle = (values[i] / total) * 360;
                    using var paint = new SKPaint
                    {
                        Style = SKPaintStyle.Fill,
                        Color = Colors_Dashboard_PortStatus[i],
                        IsAntialias = true
                    };
                    canvas.DrawArc(
                        new SKRect(center.X - radius, center.Y - radius, center.X + radius, center.Y + radius),
                        startAngle, sweepAngle, true, paint
                    );
                    startAngle += sweepAngle;
                }
            }
            catch
            {
                // 忽略例外
            }
        }

        /// <summary>
        /// The firmware array holds three colours, so a Values_FirmwareInfor longer than three
        /// leaves this chart blank.
        /// </summary>
        private void OnCanvasViewPaintSurface_FirmwareInfo(object sender, SKPaintSurfaceEventArgs e)
        {
            try
            {
                SKCanvas canvas = e.Surface.Canvas;
                canvas.Clear(SKColors.White);

                var info = e.Info;
                float width = info.Width;
                float height = info.Height;
                if (width <= 0 || height <= 0) return;
                float radius = Math.Min(width, height) / 2 - 10;
                SKPoint center = new SKPoint(width / 2, height / 2);
                if (BindingContext is not DevicesViewModel viewModel) return;

                float[] values = viewModel.Values_FirmwareInfor;
                if (values == null || values.Length == 0 || values.Length > Colors_Dashboard_FirmwareStatus.Length) return;

                float total = 0;
                foreach (var v in values) total += v;
                if (total == 0) return;
                float startAngle = -90;
                for (int i = 0; i < values.Length; i++)
                {
                    float sweepAngle = (values[i] / total) * 360;
                    using var paint = new SKPaint
                    {
                        Style = SKPaintStyle.Fill,
                        Color = Colors_Dashboard_FirmwareStatus[i],
                        IsAntialias = true
                    };
                    canvas.DrawArc(
                        new SKRect(center.X - radius, center.Y - radius, center.X + radius, center.Y + radius),
                        startAngle, sweepAngle, true, paint
                    );
                    startAngle += sweepAngle;
                }
            }
            catch
            {
                // 忽略例外
            }
        }
        #endregion
    }
}
