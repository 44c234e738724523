using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using AvaloniaBlazorWebView;
using LanrafenAvalonia.Desktop.Services;
using LanrafenAvalonia.Views;
using Microsoft.Extensions.DependencyInjection;
using SeldaTia.Component;
using SeldaTia.Component.Interfaces;

namespace LanrafenAvalonia.Desktop;

public partial class App : Application
{
    /// <summary>The server the UI talks to (--server); the splash may switch it to the fastest of WebAddress.</summary>
    public static string MainWeb { get; set; }

    /// <summary>Every server given with --server; the splash asks each for its version.</summary>
    public static string[] WebAddress { get; set; }

    /// <summary>--local: stay on MainWeb even when another server answers faster.</summary>
    public static bool UseLocal { get; set; }

    /// <summary>--view-port: the port of the first web view's address (0 takes a free port).</summary>
    public static int ViewPort { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Each web view builds its services when it starts, after the splash has settled MainWeb.
        AvaloniaBlazorWebViewBuilder.Initialize(services =>
        {
            ServiceHolder.Init(services, MainWeb);
            services.AddScoped<IPlatformService, PlatformService>();
        }, ViewPort, () => PlatformService.CurrentUrl);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new SplashWindow(MainWeb);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
