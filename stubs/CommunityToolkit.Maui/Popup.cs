// Stand-in for CommunityToolkit.Maui: Popup and ShowPopupAsync, written from the callers in this repository; not the library's code.
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Core
{
    public class PopupOpenedEventArgs : EventArgs
    {
    }

    public class PopupClosedEventArgs : EventArgs
    {
    }
}

namespace CommunityToolkit.Maui.Views
{
    /// <summary>
    /// A view shown centred on a transparent modal page until Close gives its result.
    /// </summary>
    public class Popup : ContentView
    {
        TaskCompletionSource<object?>? closing;
        ContentPage? host;
        INavigation? navigation;
        Task? pushed;

        public Popup()
        {
            BackgroundColor = Colors.White;
            HorizontalOptions = LayoutOptions.Center;
            VerticalOptions = LayoutOptions.Center;
        }

        public event EventHandler<PopupOpenedEventArgs>? Opened;

        public event EventHandler<PopupClosedEventArgs>? Closed;

        public Color Color
        {
            get => BackgroundColor;
            set => BackgroundColor = value;
        }

        /// <summary>
        /// The popup's size; setting it while open resizes the popup.
        /// </summary>
        public Size Size
        {
            get => new(WidthRequest, HeightRequest);
            set
            {
                WidthRequest = value.Width;
                HeightRequest = value.Height;
            }
        }

        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

        public void Close(object? result = null) => _ = CloseAsync(result);

        /// <summary>
        /// Closes from any thread; a popup not open (or already closed) is left alone.
        /// </summary>
        public async Task CloseAsync(object? result = null)
        {
            var done = Interlocked.Exchange(ref closing, null);
            if (done is null)
                return;
            var page = host!;
            await page.Dispatcher.DispatchAsync(async () =>
            {
                await pushed!;
                if (navigation!.ModalStack.LastOrDefault() == page)
                    await navigation.PopModalAsync(false);
                ((Grid)page.Content).Remove(this);
                Closed?.Invoke(this, new PopupClosedEventArgs());
            });
            done.SetResult(result);
        }

        internal async Task<object?> ShowAsync(Page parent)
        {
            var done = closing = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var backdrop = new Grid { this };
            var outside = new TapGestureRecognizer();
            outside.Tapped += (s, e) =>
            {
                if (CanBeDismissedByTappingOutsideOfPopup && e.GetPosition(backdrop) is Point p && !Bounds.Contains(p))
                    Close(null);
            };
            backdrop.GestureRecognizers.Add(outside);
            host = new ContentPage { BackgroundColor = Colors.Transparent, Content = backdrop };
            // On the window's modal stack, not through Shell: the toolkit's popup is no navigation, so the
            // page under it gets no NavigatedTo or Appearing when it closes.
            navigation = parent.Window?.Navigation ?? parent.Navigation;
            await (pushed = navigation.PushModalAsync(host, false));
            Opened?.Invoke(this, new PopupOpenedEventArgs());
            return await done.Task;
        }
    }

    public static class PopupExtensions
    {
        /// <summary>
        /// Shows the popup and completes with the value given to Close (null for a tap outside).
        /// </summary>
        public static Task<object?> ShowPopupAsync(this Page page, Popup popup) => popup.ShowAsync(page);
    }
}
