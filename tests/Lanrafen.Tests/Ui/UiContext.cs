using Bunit;
using Lanrafen.Tests.Server;
using LanrafenAvalonia.Desktop.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using SeldaTia.Component;
using SeldaTia.Component.Interfaces;

namespace Lanrafen.Tests.Ui;

/// <summary>
/// A bunit context with the UI's services as ServiceHolder.Init registers them, pointed at the
/// in-process NodeServer stand-in.
/// </summary>
public abstract class UiContext : BunitContext, IClassFixture<NodeServerFixture>, IAsyncLifetime
{
    /// <summary>How long a test waits for the DOM to show what an action leads to.</summary>
    protected static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    protected readonly NodeServerFixture Server;

    protected UiContext(NodeServerFixture server)
    {
        Server = server;
        JSInterop.Mode = JSRuntimeMode.Loose;
        ServiceHolder.Init(Services, server.BaseAddress);
        Services.AddCascadingAuthenticationState();
        // bunit puts a placeholder in for the authorization service; the real one is used here.
        Services.AddScoped<Microsoft.AspNetCore.Authorization.IAuthorizationService, Microsoft.AspNetCore.Authorization.DefaultAuthorizationService>();
        Services.AddScoped<IPlatformService, PlatformService>();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>MudBlazor's services can only be disposed asynchronously.</summary>
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    /// <summary>A fresh accepted user signed in through the engines, with the node list loaded as the app loads it on start.</summary>
    protected async Task<NodeServer.NodeUser> SignInNewUser(int seed)
    {
        var email = await Server.AcceptedUser(new Random(seed));
        var login = await Services.GetRequiredService<IUserEngine>().Login(new Lanrafen.Model.Node.LoginRequest { Email = email, Password = "pw-" + email });
        Assert.True(login.Success, login.Error);
        await Services.GetRequiredService<SeldaTia.Component.Helpers.NodeFactory>().Init((await Services.GetRequiredService<ISourceEngine>().GetNodeConfigs()).Data, false);
        return Server.State.FindByEmail(email);
    }

    /// <summary>Waits for what an async void handler does off the render cycle (requests, navigation).</summary>
    protected static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>
    /// The JS calls made so far to one function, read on the renderer's thread, where components make
    /// them (the list is not safe to read while a render adds to it).
    /// </summary>
    protected List<JSRuntimeInvocation> Calls(string function) =>
        Renderer.Dispatcher.InvokeAsync(() => JSInterop.Invocations.Where(x => x.Identifier == function).ToList()).GetAwaiter().GetResult();

    protected string Uri => Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri;
}
