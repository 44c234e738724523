using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using NodeServer;

namespace Lanrafen.Tests.Server;

/// <summary>
/// Runs the NodeServer stand-in in-process on a free loopback port, seeded from its own data folder,
/// and calls it the way the UI's NodeClient does (GET without payload, JSON POST with one; replies
/// read with JsonSerializer's default options).
/// </summary>
public sealed class NodeServerFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; }
    public string BaseAddress { get; private set; }
    public NodeState State => App.Services.GetRequiredService<NodeState>();

    public async Task InitializeAsync()
    {
        App = NodeServerHost.Build(["--urls", "http://127.0.0.1:0", "--data", Path.Combine(AppContext.BaseDirectory, "data")]);
        await App.StartAsync();
        BaseAddress = App.Urls.First() + "/";
    }

    public Task DisposeAsync() => App.DisposeAsync().AsTask();

    public HttpClient Client(string token = null)
    {
        var client = new HttpClient { BaseAddress = new Uri(BaseAddress) };
        if (token != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public static async Task<ActionResponse<T>> Call<T>(HttpClient client, string api, object payload = null)
    {
        var response = payload == null ? await client.GetAsync(api) : await client.PostAsJsonAsync(api, payload);
        if (!response.IsSuccessStatusCode) return new ActionResponse<T>(response.ReasonPhrase);
        return JsonSerializer.Deserialize<ActionResponse<T>>(await response.Content.ReadAsStringAsync());
    }

    /// <summary>Signs in and returns a client carrying the token (CurrentUser.TwoFAId).</summary>
    public async Task<HttpClient> SignIn(string email, string password)
    {
        var login = await Call<CurrentUser>(Client(), "api/user/Login", new LoginRequest { Email = email, Password = password });
        Assert.True(login.Success, login.Error);
        return Client(login.Data.TwoFAId);
    }

    /// <summary>Registers a user under a fresh address and accepts it as the admin would.</summary>
    public async Task<string> AcceptedUser(Random random)
    {
        var email = $"user{random.Next()}@test.local";
        var register = await Call<bool>(Client(), "api/user/Register",
            new RegisterRequest { Email = email, Password = "pw-" + email, PasswordConfirm = "pw-" + email, FirstName = "T" });
        Assert.True(register.Data, register.Error);
        State.FindByEmail(email).IsAccepted = true;
        return email;
    }
}
