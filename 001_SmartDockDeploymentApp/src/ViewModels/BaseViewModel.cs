using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using SmartDockDeploymentApp.Utils;
using System.Threading.Tasks;

namespace SmartDockDeploymentApp.ViewModels;

public abstract partial class BaseViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// IsNotBusy is derived from this, so setting IsBusy also notifies bindings on IsNotBusy.
    /// </summary>
    [ObservableProperty,NotifyPropertyChangedFor(nameof(IsNotBusy))]
    private bool isBusy;

    public bool IsNotBusy => !IsBusy;


    public BaseViewModel()
    {

    }

    /// <summary>
    /// The finalizer routes to Dispose, so overrides must tolerate running from the finalizer.
    /// </summary>
    ~BaseViewModel()
    {
        Dispose();
    }

    [RelayCommand]
    protected static async Task GoToLoginPageAsync()
    {
    }

    [RelayCommand]
    protected static async Task GoToHomePageAsync()
    {
        await NavigateWithRecovery.NavigateWithRecoveryAsync("//Home", "Home");
    }

    public virtual void Dispose()
    {
    }
}
