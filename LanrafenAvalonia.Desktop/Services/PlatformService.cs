using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Lanrafen.Analytics.PythonEngines;
using Lanrafen.ExternalEngines.PythonHelper;
using Lanrafen.Model.Configs;
using LanrafenAvalonia.Views;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using SeldaTia.Component.Interfaces;

namespace LanrafenAvalonia.Desktop.Services;

/// <summary>
/// The desktop's platform service. One per page (scoped), so its snackbar, JS runtime and
/// navigation are those of the page that asked; the statics are the app's version and install state.
/// </summary>
public class PlatformService(ISnackbar snackbar, IJSRuntime js, NavigationManager nav) : IPlatformService
{
    /// <summary>This build's version, as DateTime ticks.</summary>
    public static long CurrentVersion { get; set; }

    /// <summary>The version the server offers, as DateTime ticks.</summary>
    public static long UpdateVersion { get; set; }

    /// <summary>The route of the tab being opened.</summary>
    public static string CurrentUrl { get; set; }

    public static bool HasInstalled { get; set; }

    public static bool Uninstall { get; set; }

    /// <summary>Milliseconds between the server's state pushes (--stream-delay).</summary>
    public static int StreamDelay { get; set; } = 1000;

    public bool IsRunning { get; set; }

    public int GetStreamDelay() => StreamDelay;

    public void NavigateToNew(string page)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: MainWindow main })
            {
                main.AddNewTab(page.TrimStart('/'));
            }
        });
    }

    public void Refresh(string page)
    {
        nav.NavigateTo(string.IsNullOrEmpty(page) ? nav.Uri : page, forceLoad: true);
    }

    public void Add(string message, Severity severity)
    {
        snackbar.Add(message, severity);
    }

    public Task<T> InvokeJSAsync<T>(string identifier, params object[] args)
    {
        return js.InvokeAsync<T>(identifier, args).AsTask();
    }

    public void InvokeJSVoid(string function, params object[] args)
    {
        _ = js.InvokeVoidAsync(function, args).AsTask();
    }

    public async Task<ActionResponse<string>> RunExternalScript(BasePythonEngine engine)
    {
        try
        {
            return new ActionResponse<string>(data: await PyEngine.Run(engine));
        }
        catch (Exception ex)
        {
            return new ActionResponse<string>(error: ex.Message);
        }
    }
}
