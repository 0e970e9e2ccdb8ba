using System;
#if WINDOWS
using Camera.MAUI;
#endif
using CommunityToolkit.Maui;
using DockNaviApp.Utils;
#if WINDOWS
using FFImageLoading.Maui;
using Maui.FixesAndWorkarounds;
using InputKit.Handlers;
#endif
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using RestfulAPI_Server;
using RestfulAPI_Server.Web;
using SkiaSharp.Views.Maui.Controls.Hosting;
using SmartDockDeploymentApp.Pages;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.Pages.SettingPage;
using SmartDockDeploymentApp.Pages.Firmwareupgrade;
using SmartDockDeploymentApp.Pages.Dashboard;
using SmartDockDeploymentApp.ViewModels.Dashboard;
using SmartDockDeploymentApp.ViewModels.Device;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;
using SmartDockDeploymentApp.ViewModels.Setting;
using UraniumUI;

namespace SmartDockDeploymentApp;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .UseSkiaSharp()
#if WINDOWS
            .UseUraniumUI()
            .UseUraniumUIMaterial()
            .UseMauiCameraView()
            .UseFFImageLoading()
            .ConfigureMauiWorkarounds()
#endif
            .RegisterAppViewsAndViewModels()
            .ConfigureMauiHandlers(handlers =>
            {
#if WINDOWS
                handlers.AddInputKitHandlers();
#endif
            })
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("Inter_28pt-Regular.ttf", "InterRegular");
                fonts.AddFont("Roboto-Regular.ttf", "RobotoRegular");
            })
            .ConfigureLifecycleEvents(events =>
            {
#if WINDOWS
			        events.AddWindows(windows =>
                    {
                        windows.OnLaunched((app, args) =>
                        {
                            Microsoft.UI.Xaml.Style defaultScalingTextStyle = new Microsoft.UI.Xaml.Style(typeof(Microsoft.UI.Xaml.Controls.TextBlock));
                            defaultScalingTextStyle.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.TextBlock.IsTextScaleFactorEnabledProperty, false));
                            Microsoft.UI.Xaml.Application.Current.Resources[typeof(Microsoft.UI.Xaml.Controls.TextBlock)] = defaultScalingTextStyle;
                        });
                    });
#endif
            });

#if WINDOWS
		Microsoft.Maui.Handlers.LabelHandler.Mapper.AppendToMapping("NoScaling", (handler, view) =>
                {
                    if (handler.PlatformView.IsTextScaleFactorEnabled)
                        handler.PlatformView.IsTextScaleFactorEnabled = false;
                });
		Microsoft.Maui.Handlers.ButtonHandler.Mapper.AppendToMapping("NoScaling", (handler, view) =>
                {
                    if (handler.PlatformView.IsTextScaleFactorEnabled)
                        handler.PlatformView.IsTextScaleFactorEnabled = false;
                });
		Microsoft.Maui.Handlers.EntryHandler.Mapper.AppendToMapping("NoScaling", (handler, view) =>
                {
                    if (handler.PlatformView.IsTextScaleFactorEnabled)
                        handler.PlatformView.IsTextScaleFactorEnabled = false;
                });
		Microsoft.Maui.Handlers.EditorHandler.Mapper.AppendToMapping("NoScaling", (handler, view) =>
                {
                    if (handler.PlatformView.IsTextScaleFactorEnabled)
                        handler.PlatformView.IsTextScaleFactorEnabled = false;
                });
		Microsoft.Maui.Handlers.PickerHandler.Mapper.AppendToMapping("NoScaling", (handler, view) =>
                {
                    if (handler.PlatformView.IsTextScaleFactorEnabled)
                        handler.PlatformView.IsTextScaleFactorEnabled = false;
                });
		Microsoft.Maui.Handlers.SearchBarHandler.Mapper.AppendToMapping("NoScaling", (handler, view) =>
                {
                    if (handler.PlatformView.IsTextScaleFactorEnabled)
                        handler.PlatformView.IsTextScaleFactorEnabled = false;
                });
                Microsoft.Maui.Handlers.DatePickerHandler.Mapper.AppendToMapping("NoScaling", (handler, view) =>
                {
                    if (handler.PlatformView.IsTextScaleFactorEnabled)
                        handler.PlatformView.IsTextScaleFactorEnabled = false;
                });
                Microsoft.Maui.Handlers.TimePickerHandler.Mapper.AppendToMapping("NoScaling", (handler, view) =>
                {
                    if (handler.PlatformView.IsTextScaleFactorEnabled)
                        handler.PlatformView.IsTextScaleFactorEnabled = false;
                });
#endif

        builder.Services.AddSingleton<AppShell>();
        // One instance: DevicesViewModel sets its next page before it navigates to the route.
        builder.Services.AddSingleton<LoadingPage>();
		builder.Services.AddSingleton<MessageDispatcher>();
		builder.Services.AddSingleton<CallbackLoggerProvider>();
		builder.Services.AddSingleton<WebAppHost>();
       
        return builder.Build();
    }

    private static MauiAppBuilder RegisterAppViewsAndViewModels(this MauiAppBuilder builder)
    {
        builder.Services
            .AddTransient<DevicesViewModel>()
            .AddTransient<SettingViewModel>()
            .AddTransient<FWUpgradeViewModel>()
            .AddTransient<DashboardViewModel>();

        builder.Services
            .AddPage<StartPage>()
            .AddPage<DevicesPage>()
            .AddPage<SettingPage>()
            .AddPage<DashboardPage>()
            .AddPage<FWUpgradePage>();
        return builder;
    }

    private static IServiceCollection AddPage<T>(this IServiceCollection services) where T : ContentPage
    {
        services.AddTransient<T>(PageWithDisposableContext<T>);
        return services;
    }
    private static T PageWithDisposableContext<T>(IServiceProvider provider) where T : ContentPage
    {
        var page = ActivatorUtilities.CreateInstance<T>(provider);
        page.Unloaded += (sender, e) =>
        {
            if (sender is ContentPage p && p.BindingContext is IDisposable disposable)
                disposable.Dispose();
        };
        page.Loaded += (sender, e) =>
        {
            if (sender is ContentPage p && p.BindingContext is IPageLoad pageLoad)
                pageLoad.Load();
        };
        return page;
    }
}
