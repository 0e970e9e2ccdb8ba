// Stand-in for SkiaSharp.Views.Maui: SKCanvasView, SKPaintSurfaceEventArgs and UseSkiaSharp, written from the callers in this repository; not the library's code.
using SkiaSharp.Views.Maui;

namespace SkiaSharp.Views.Maui
{
    public class SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) : EventArgs
    {
        public SKSurface Surface { get; } = surface;

        public SKImageInfo Info { get; } = info;
    }

    public static class Extensions
    {
        public static Microsoft.Maui.Graphics.Color ToMauiColor(this SKColor color)
            => new(color.Red / 255f, color.Green / 255f, color.Blue / 255f, color.Alpha / 255f);
    }
}

namespace SkiaSharp.Views.Maui.Controls
{
    /// <summary>
    /// Draws through PaintSurface on a SkiaSharp surface of the view's size (its requested size
    /// before layout) and shows the drawing as the image's source.
    /// </summary>
    public class SKCanvasView : Image
    {
        public SKCanvasView()
        {
            SizeChanged += (s, e) => InvalidateSurface();
        }

        public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

        public void InvalidateSurface()
        {
            var info = new SKImageInfo((int)(Width > 0 ? Width : WidthRequest), (int)(Height > 0 ? Height : HeightRequest));
            if (info.Width <= 0 || info.Height <= 0)
                return;
            using var surface = SKSurface.Create(info);
            PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            byte[] png = data.ToArray();
            Source = ImageSource.FromStream(() => new MemoryStream(png));
        }
    }
}

namespace SkiaSharp.Views.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        /// <summary>
        /// Nothing to register: SKCanvasView draws itself into an Image.
        /// </summary>
        public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
    }
}
