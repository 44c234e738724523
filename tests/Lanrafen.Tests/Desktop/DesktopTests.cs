/*
 * Starts the Avalonia app headless and checks that the main window shows a single App tab whose
 * BlazorWebView shares the tab's Tag and hosts the routes component. A second test runs the
 * bundled Python engines through PlatformService.RunExternalScript. The UI test runs its whole
 * body on a fresh thread and rethrows any failure on the test thread.
 */
using System.Runtime.ExceptionServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using AvaloniaBlazorWebView;
using FluentAvalonia.UI.Controls;
using Lanrafen.Analytics.PythonEngines;
using LanrafenAvalonia.Desktop;
using LanrafenAvalonia.Desktop.Services;
using LanrafenAvalonia.Views;

namespace Lanrafen.Tests.Desktop;

public class DesktopTests
{
    /// <summary>Runs on a thread of its own, which becomes Avalonia's UI thread.</summary>
    private static void OnUiThread(Action action)
    {
        // Captured instead of left unhandled, since an unhandled exception on a thread ends the
        // process rather than failing the test; Throw keeps the original stack trace.
        ExceptionDispatchInfo error = null;
        var thread = new Thread(() =>
        {
            try { action(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
        });
        thread.Start();
        thread.Join();
        error?.Throw();
    }

    [Fact]
    public void Start_MainWindowOpensTabAppWithItsWebView()
    {
        OnUiThread(() =>
        {
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithoutStarting();
            var window = new MainWindow();
            window.Show();
            // Runs queued dispatcher work so the window's setup is done before its controls are
            // inspected.
            Dispatcher.UIThread.RunJobs();

            var tab = Assert.Single((IEnumerable<FATabViewItem>)window.FindControl<FATabView>("MTabView").TabItemsSource);
            Assert.Equal("App", tab.Header);
            var view = Assert.Single(window.FindControl<Grid>("ContentGrid").Children.OfType<BlazorWebView>());
            // The same Tag object on tab and view is what ties the view to its tab.
            Assert.Same(tab.Tag, view.Tag);
            Assert.Equal("wwwroot/index.html", view.HostPage);
            Assert.Equal(typeof(SeldaTia.Component.Routes), Assert.Single(view.RootComponents).ComponentType);
            window.Close();
        });
    }

    [Fact]
    public async Task RunExternalScript_WrapsTheScriptTextOrItsError()
    {
        // Built with three nulls; only RunExternalScript is called on it.
        var platform = new PlatformService(null, null, null);
        var engines = BasePythonEngine.GetEngines();

        var math = await platform.RunExternalScript(engines.Single(e => e.Name == "SimpleMathEngine"));
        Assert.True(math.Success, math.Error);
        // Data is checked as raw text, not parsed JSON.
        Assert.Contains("\"sum\": 9.0", math.Data);

        // toraniko is not a module Debian ships, so the engine fails before its script runs.
        var toraniko = await platform.RunExternalScript(engines.Single(e => e.Name == "ToranikoEngine"));
        Assert.False(toraniko.Success);
        Assert.Contains("toraniko", toraniko.Error);
    }
}
