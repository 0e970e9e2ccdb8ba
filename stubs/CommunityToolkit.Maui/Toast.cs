// Stand-in for CommunityToolkit.Maui: Toast, written from the callers in this repository; not the library's code.
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration
    {
        Short,
        Long
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    /// <summary>
    /// A short notice. The Linux host has no screen and shows pages and alerts on standard output,
    /// so the toast is written there too; it needs no answer, like a toast.
    /// </summary>
    public class Toast
    {
        readonly string text;
        readonly ToastDuration duration;

        Toast(string text, ToastDuration duration)
        {
            this.text = text;
            this.duration = duration;
        }

        public static Toast Make(string message, ToastDuration duration, double textSize) => new(message, duration);

        public Task Show()
        {
            Console.WriteLine($"Toast ({duration}): {text}");
            return Task.CompletedTask;
        }
    }
}
