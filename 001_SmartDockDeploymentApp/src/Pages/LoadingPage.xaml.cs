namespace SmartDockDeploymentApp.Pages;

/// <summary>
/// Shown while the app changes over (after a server change): once on screen it goes on to
/// ViewModel.NextPage, with NextPageTags as the navigation parameters.
/// </summary>
public partial class LoadingPage : ContentPage
{
    public LoadingPage()
    {
        InitializeComponent();
        BindingContext = ViewModel;
    }

    public LoadingPageViewModel ViewModel { get; } = new();

    public Dictionary<string, string> NextPageTags { get; set; } = new();

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!string.IsNullOrEmpty(ViewModel.NextPage))
            await Shell.Current.GoToAsync(ViewModel.NextPage, NextPageTags.ToDictionary(t => t.Key, t => (object)t.Value));
    }
}

/// <summary>
/// The route LoadingPage goes on to.
/// </summary>
public class LoadingPageViewModel
{
    public string NextPage { get; set; }
}
