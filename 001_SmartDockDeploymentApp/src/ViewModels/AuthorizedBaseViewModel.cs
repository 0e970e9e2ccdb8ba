using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Controls;
using Realms;
using SmartDockShared;
using SmartDockShared.Models;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SmartDockDeploymentApp.ViewModels;

// Base ViewModel for all pages requiring logged-in access
public abstract partial class AuthorizedBaseViewModel : BaseViewModel
{
    [ObservableProperty]
    private SmartDockShared.Models.Account loggedAccount;
    [ObservableProperty]
    private SmartDockShared.Models.Site selectedSite;


    public AuthorizedBaseViewModel() : base()
    {
        // Snapshot taken at construction; later account swaps arrive through the handler
        // subscribed below.
        LoggedAccount = SmartDockShared.SmartDockSDK.Instance.CurrentLoggedinAccount.Account;
        SelectedSite = LoggedAccount?.SelectedSite;

        // The SDK singleton outlives this view model, so Dispose must detach this handler to
        // release it.
        SmartDockShared.SmartDockSDK.Instance.CurrentLoggedinAccount.PropertyChanged += OnCurrentLoggedinAccountChanged;
    }

    public override void Dispose()
    {
        try
        {
            SmartDockShared.SmartDockSDK.Instance.CurrentLoggedinAccount.PropertyChanged -= OnCurrentLoggedinAccountChanged;


            if(LoggedAccount != null)
            {
                LoggedAccount.PropertyChanged -= OnAccountPropertyChanged;
            }
                
        }
        catch { }
    }

    /// <summary>
    /// Hook for derived view models, called after SelectedSite has already been updated.
    /// </summary>
    protected virtual void OnSelectedSiteChangedAsync()
    {
        
    }

    private void OnCurrentLoggedinAccountChanged(object sender, PropertyChangedEventArgs e)
    {
        try
        {
            var ac = (sender as LoggedinAccount)?.Account;

            // A null account leaves the current account and site in place.
            if (ac == null)
                return;

            // The same instance means nothing changed, so no site-change work is repeated.
            if (LoggedAccount == ac)
                return;

            LoggedAccount = ac;
            SelectedSite = ac.SelectedSite;

            if (SelectedSite != null)
                OnSelectedSiteChangedAsync();

        }
        catch { }

    }

    private async void OnAccountPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        try
        {
            if (!(sender is SmartDockShared.Models.Account ac))
                return;

            // Only a site switch refreshes SelectedSite; every other property falls through to the
            // login check.
            if (e.PropertyName == "SelectedSiteId")
            {
                if (SelectedSite != LoggedAccount.SelectedSite)
                {
                    SelectedSite = LoggedAccount.SelectedSite;
                    OnSelectedSiteChangedAsync();
                }
            }

            // Logout if account is not logged in!
            if (LoggedAccount == null || !LoggedAccount.IsLogged)
            {
                await GoToLoginPageAsync();
            }
        }
        catch { }

    }
}
