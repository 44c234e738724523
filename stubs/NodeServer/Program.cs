// Stand-in for the trading server ("node") that the Blazor UI (005) and the desktop shell (004)
// talk to. The real node trades on exchanges and runs strategies; it is not part of this project.
// This plain replacement answers api/{Controller}/{Method} as the UI's engines call them
// (Helpers/BaseEngine.cs, NodeClient.cs) and the SignalR hub at /signalHub, keeping in memory what
// the UI sends. It is seeded at start from the folder given by --data and listens on loopback only.
using System.Net;
using NodeServer;

NodeServerHost.Build(args).Run();

namespace NodeServer
{
    public static class NodeServerHost
    {
        /// <summary>Calls that need no bearer token (all under api/user/).</summary>
        private static readonly string[] Anonymous = ["login", "register", "forgotpassword", "checkversion", "touchlogin", "verify2fa", "googlelogin", "getcurrentuser"];

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
            foreach (var url in urls.Split(';'))
            {
                var host = new Uri(url.Replace("*", "0.0.0.0")).Host;
                if (host != "localhost" && !(IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)))
                    throw new ArgumentException($"NodeServer listens on loopback only, not on {url}");
            }
            builder.WebHost.UseUrls(urls);

            var logs = new LogStore();
            builder.Logging.AddProvider(logs);
            builder.Services.AddSingleton(logs);
            builder.Services.AddSingleton(NodeState.Load(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data")));
            builder.Services.AddHostedService<UserStatePusher>();
            builder.Services.AddHostedService<MarketPusher>();
            builder.Services.AddHostedService<StrategyPusher>();
            // Replies keep PascalCase: NodeClient reads them with JsonSerializer's default options.
            builder.Services.AddControllers().AddApplicationPart(typeof(NodeServerHost).Assembly).AddJsonOptions(o => o.JsonSerializerOptions.PropertyNamingPolicy = null);
            // PascalCase on the hub too: GridStateProvider hands pushed rows to the grids as they come.
            builder.Services.AddSignalR().AddJsonProtocol(o => o.PayloadSerializerOptions.PropertyNamingPolicy = null);
            // The UI's pages on another loopback port open the hub from the browser too.
            builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.SetIsOriginAllowed(x => new Uri(x).IsLoopback)
                .AllowAnyHeader().AllowAnyMethod().AllowCredentials()));

            var app = builder.Build();
            var state = app.Services.GetRequiredService<NodeState>();
            app.UseCors();
            app.Use(async (context, next) =>
            {
                // The hub's websocket carries the token in the query, everything else as bearer.
                string header = context.Request.Headers.Authorization;
                var token = header?.StartsWith("Bearer ") == true ? header[7..] : context.Request.Query["access_token"].FirstOrDefault();
                var user = state.FindByToken(token);
                var path = context.Request.Path.Value?.Trim('/').ToLowerInvariant() ?? "";
                if (user == null && !Anonymous.Any(x => path == "api/user/" + x))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                context.Items[nameof(NodeUser)] = user;
                context.Items["token"] = token;
                await next();
            });
            app.MapControllers();
            app.MapHub<NodeHub>("/signalHub");
            return app;
        }
    }
}
