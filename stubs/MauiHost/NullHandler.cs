// Stand-in for MAUI's WinUI platform (the Linux start): a do-nothing element/view handler whose platform
// view is a plain object, so elements count as shown while nothing is drawn; not MAUI's code.
namespace MauiHost;

sealed class NullHandler(IMauiContext context) : IViewHandler
{
    public object? PlatformView { get; } = new();

    public object? ContainerView => null;

    public bool HasContainer { get; set; }

    public IElement? VirtualView { get; private set; }

    IView? IViewHandler.VirtualView => VirtualView as IView;

    public IMauiContext? MauiContext { get; private set; } = context;

    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;

    public void SetVirtualView(IElement view) => VirtualView = view;

    public void UpdateValue(string property)
    {
    }

    /// <summary>
    /// Nothing is drawn, so a view asked to take the focus does not get it.
    /// </summary>
    public void Invoke(string command, object? args = null)
    {
        if (args is FocusRequest focus)
            focus.TrySetResult(false);
    }

    public void DisconnectHandler() => VirtualView = null;

    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;

    public void PlatformArrange(Rect frame)
    {
    }
}
