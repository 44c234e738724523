// Part of the trading-server stand-in, see Program.cs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;

namespace NodeServer;

/// <summary>
/// Settings of the stand-in node, read from settings.json in the data folder.
/// </summary>
public class NodeSettings
{
    public string NodeName { get; set; } = "Main";
    /// <summary>The number CheckVersion answers (the desktop app compares it as DateTime ticks).</summary>
    public long Version { get; set; }
    /// <summary>E-mail of the admin who accepts registered users.</summary>
    public string AcceptingAdmin { get; set; }
    public int StreamDelay { get; set; } = 1000;
    public SourceInfo[] Sources { get; set; } = [];
    /// <summary>Exchange sessions answered as the source's time templates.</summary>
    public TimeTemplate[] ExchangeSessions { get; set; } = [];
    /// <summary>Moves sample bars and funding that end before today forward by whole days, so their last day is today.</summary>
    public bool ReplayToday { get; set; }
}

public class SourceInfo
{
    public string Name { get; set; }
    public string FullClassName { get; set; }
    public bool AllowTestAccount { get; set; }
}

/// <summary>
/// A user of the node and everything the UI has stored for that user.
/// </summary>
public partial class NodeUser
{
    public string UserId { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    /// <summary>Plain in users.json; replaced by its salted PBKDF2 hash when loaded.</summary>
    public string Password { get; set; }
    public string Role { get; set; } = "User";
    /// <summary>Set by the admin; seeded from users.json.</summary>
    public bool IsAccepted { get; set; }
    public string TwoFASecret { get; set; }
    public string PendingSecret { get; set; }

    public readonly Dictionary<string, LayoutRoot> Layouts = [];
    public readonly Dictionary<string, GridTemplate> GridTemplates = [];
    public readonly Dictionary<string, TimeTemplate> TimeTemplates = [];
    public readonly Dictionary<string, CustomSetting> Settings = [];
    public readonly List<Notification> Notifications = [];
    public readonly Dictionary<string, SourceConfig> SourceConfigs = [];
    public readonly List<Account> Accounts = [];
    public readonly Dictionary<string, SourceState> SourceStates = [];

    public CurrentUser ToCurrentUser(string token) => new()
    {
        IsAuthenticated = token != null,
        UserName = Email,
        EmailAddress = Email,
        Role = Role,
        UserId = UserId,
        IsAccepted = IsAccepted,
        FullName = $"{FirstName} {LastName}".Trim(),
        Require2FA = TwoFASecret != null,
        TwoFAId = token,
    };
}

/// <summary>
/// All state of the stand-in, in memory; seeded at start from the data folder.
/// </summary>
public partial class NodeState
{
    public NodeSettings Settings { get; private set; } = new();
    public readonly ConcurrentDictionary<string, NodeUser> Users = new();
    public readonly List<NewsData> News = [];
    /// <summary>Hub connection id to its user and stream delay.</summary>
    public readonly ConcurrentDictionary<string, HubClient> Connections = new();
    public readonly DateTime Started = DateTime.UtcNow;

    private readonly ConcurrentDictionary<string, string> _tokens = new();
    private readonly ConcurrentDictionary<string, string> _pending2FA = new();

    public static NodeState Load(string folder)
    {
        var state = new NodeState();
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // settings.json and users.json must be there; news.json may be left out.
        T Read<T>(string file) where T : new()
        {
            var path = Path.Combine(folder, file);
            return File.Exists(path) || file != "news.json" ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), options) : new T();
        }
        state.Settings = Read<NodeSettings>("settings.json");
        foreach (var user in Read<List<NodeUser>>("users.json")) state.AddUser(user);
        state.News.AddRange(Read<List<NewsData>>("news.json"));
        state.LoadMarketData(folder);
        foreach (var news in state.News) news.CreatedOn += state.DataShift;
        state.LoadFunding(folder);
        state.LoadTrades(folder);
        state.LoadStrategies(folder);
        return state;
    }

    /// <summary>Hashes the user's plain password, gives it an id and its sources.</summary>
    public NodeUser AddUser(NodeUser user)
    {
        user.UserId ??= Guid.NewGuid().ToString("N");
        user.Password = Hash(user.Password, RandomNumberGenerator.GetBytes(16));
        foreach (var source in Settings.Sources)
        {
            user.SourceStates[source.Name] = new SourceState
            {
                Name = source.Name, FullClassName = source.FullClassName,
                AllowTestAccount = source.AllowTestAccount, ContainerName = user.UserId,
                NodeName = Settings.NodeName, NodeRunning = true, Delay = Settings.StreamDelay,
            };
        }
        Users[user.UserId] = user;
        return user;
    }

    public NodeUser FindByEmail(string email) =>
        Users.Values.FirstOrDefault(x => string.Equals(x.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    public NodeUser FindByToken(string token) =>
        token != null && _tokens.TryGetValue(token, out var id) ? Users.GetValueOrDefault(id) : null;

    public bool CheckPassword(NodeUser user, string password)
    {
        var parts = user.Password.Split(':');
        return password != null && Hash(password, Convert.FromBase64String(parts[0])) == user.Password;
    }

    public string IssueToken(NodeUser user) => Issue(_tokens, user);

    public string IssuePending2FA(NodeUser user) => Issue(_pending2FA, user);

    public NodeUser FindPending2FA(string id) =>
        id != null && _pending2FA.TryGetValue(id, out var userId) ? Users.GetValueOrDefault(userId) : null;

    public NodeUser TakePending2FA(string id) =>
        id != null && _pending2FA.TryRemove(id, out var userId) ? Users.GetValueOrDefault(userId) : null;

    /// <summary>Adds a notification for the user with the given e-mail, if there is one.</summary>
    public void Notify(string email, string title, string message)
    {
        var user = FindByEmail(email);
        if (user == null) return;
        lock (user)
            user.Notifications.Add(new Notification(title, message, true)
                { NotifyId = Guid.NewGuid().ToString("N"), NodeName = Settings.NodeName });
    }

    private static string Issue(ConcurrentDictionary<string, string> map, NodeUser user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        map[token] = user.UserId;
        return token;
    }

    private static string Hash(string password, byte[] salt) =>
        Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(
            Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, 10_000, HashAlgorithmName.SHA256, 32));
}

public class HubClient
{
    public string UserId { get; init; }
    public int Delay { get; set; }
    public DateTime LastPush { get; set; }
}
