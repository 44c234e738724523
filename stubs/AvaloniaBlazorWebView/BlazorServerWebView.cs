// Part of the AvaloniaBlazorWebView stand-in (see BlazorWebView.cs): one view's Blazor Server on
// 127.0.0.1, in place of the native web view that would render the host page.
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Infrastructure;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WebViewCore;

namespace AvaloniaBlazorWebView;

internal sealed class BlazorServerWebView(string hostPage, IReadOnlyList<RootComponent> rootComponents) : IPlatformWebView
{
    // The web view's script: loads Blazor Server without starting it, starts it, then adds each
    // root component at its selector.
    private const string WebViewScript = """
        (function () {
            var held;
            function ask() {
                held = new AbortController();
                fetch('_webview/reload', { cache: 'no-store', signal: held.signal }).then(function (r) { if (r.ok) location.reload(); }, function () { });
            }
            ask();
            // A page the browser keeps for going back must not hold its request (and a connection).
            addEventListener('pagehide', function () { held.abort(); });
            addEventListener('pageshow', function (e) { if (e.persisted) location.reload(); });
            var s = document.createElement('script');
            s.src = '_framework/blazor.server.js';
            s.setAttribute('autostart', 'false');
            s.onload = async function () {
                await Blazor.start();
                for (const c of ROOTS) {
                    await Blazor.rootComponents.add(document.querySelector(c.selector), c.id, {});
                }
            };
            document.body.appendChild(s);
        })();
        """;

    private WebApplication _app;
    private TaskCompletionSource _reload = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public async Task<string> StartAsync(int port)
    {
        var page = Path.Combine(AppContext.BaseDirectory, hostPage ?? "wwwroot/index.html");
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = Assembly.GetEntryAssembly()?.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.GetDirectoryName(page)
        });
        builder.WebHost.UseStaticWebAssets();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // The app owns the process: Ctrl+C ends it, not only this view's server.
        builder.Services.AddSingleton<IHostLifetime, ViewLifetime>();
        AvaloniaBlazorWebViewBuilder.Services?.Invoke(builder.Services);
        var roots = rootComponents.Select((c, i) => (c.Selector, c.ComponentType, Id: $"root{i}")).ToList();
        // Blazor Server pauses (saves the state of) a page it drops before disposing it; without
        // this service the pause fails and the page is never disposed.
        builder.Services.AddScoped<ComponentStatePersistenceManager>();
        builder.Services.AddServerSideBlazor(o =>
        {
            // As a closed web view ends its page, a page whose browser went away ends at once
            // (its components disposed) instead of waiting minutes for a reconnect.
            o.DisconnectedCircuitMaxRetained = 0;
            foreach (var root in roots)
                o.RootComponents.RegisterForJavaScript(root.ComponentType, root.Id);
        });

        _app = builder.Build();
        _app.UseStaticFiles();
        var script = WebViewScript.Replace("ROOTS", System.Text.Json.JsonSerializer.Serialize(
            roots.Select(r => new { selector = r.Selector, id = r.Id })));
        _app.MapGet("/_framework/blazor.webview.js", () => Results.Text(script, "text/javascript"));
        // Held open until Reload, which answers every waiting page so it reloads itself; a stopping
        // view answers it with a failure, which reloads nothing.
        _app.MapGet("/_webview/reload", async (HttpContext context, IHostApplicationLifetime life) =>
        {
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, life.ApplicationStopping);
            try { await _reload.Task.WaitAsync(ended.Token); }
            catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status503ServiceUnavailable); }
            return Results.Ok();
        });
        _app.MapBlazorHub();
        _app.MapFallbackToFile(Path.GetFileName(page));
        await _app.StartAsync();
        return _app.Urls.First().TrimEnd('/') + "/";
    }

    public void Reload()
    {
        Interlocked.Exchange(ref _reload, new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
    }

    public void Dispose()
    {
        var app = Interlocked.Exchange(ref _app, null);
        if (app != null) _ = Task.Run(async () =>
        {
            await app.StopAsync();
            await app.DisposeAsync();
        });
    }

    private sealed class ViewLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
