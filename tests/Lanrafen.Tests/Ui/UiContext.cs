using Bunit;
using Lanrafen.Analytics.PythonEngines;
using Lanrafen.Model.Configs;
using Lanrafen.Tests.Server;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using SeldaTia.Component;
using SeldaTia.Component.Interfaces;

namespace Lanrafen.Tests.Ui;

/// <summary>
/// A bunit context with the UI's services as ServiceHolder.Init registers them, pointed at the
/// in-process NodeServer stand-in.
/// </summary>
public abstract class UiContext : BunitContext, IClassFixture<NodeServerFixture>
{
    protected readonly NodeServerFixture Server;

    protected UiContext(NodeServerFixture server)
    {
        Server = server;
        JSInterop.Mode = JSRuntimeMode.Loose;
        ServiceHolder.Init(Services, server.BaseAddress);
        Services.AddCascadingAuthenticationState();
        // bunit puts a placeholder in for the authorization service; the real one is used here.
        Services.AddScoped<Microsoft.AspNetCore.Authorization.IAuthorizationService, Microsoft.AspNetCore.Authorization.DefaultAuthorizationService>();
        Services.AddSingleton<IPlatformService, TestPlatform>();
    }

    /// <summary>Waits for what an async void handler does off the render cycle (requests, navigation).</summary>
    protected static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    protected string Uri => Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri;

    /// <summary>The host's platform service for the tests: messages are kept, scripts run through PyEngine, nothing else runs.</summary>
    private sealed class TestPlatform : IPlatformService
    {
        public bool IsRunning { get; set; }
        public int GetStreamDelay() => 0;
        public void NavigateToNew(string page) { }
        public void Refresh(string page) { }
        public void Add(string message, Severity error) { }
        public Task<T> InvokeJSAsync<T>(string identifier, params object[] args) => Task.FromResult(default(T));
        public void InvokeJSVoid(string function, params object[] args) { }
        // Runs the engine for real, as the desktop's PlatformService does, until that one serves the tests.
        public async Task<ActionResponse<string>> RunExternalScript(BasePythonEngine engine) => new(data: await Lanrafen.ExternalEngines.PythonHelper.PyEngine.Run(engine));
    }
}
