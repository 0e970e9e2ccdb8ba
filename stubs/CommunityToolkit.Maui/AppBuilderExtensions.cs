// Stand-in for CommunityToolkit.Maui: the builder call and the toolkit XAML namespace, written from the callers in this repository; not the library's code.
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    /// <summary>
    /// Nothing to register: a popup is shown as a modal page and the other parts need no handler.
    /// </summary>
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
