// Part of the trading-server stand-in, see Program.cs.
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

namespace NodeServer.Controllers;

/// <summary>
/// Handlers/SourceEngine.cs: the node's sources (from settings.json) and, per user, source states,
/// source configs and the account each config stands for, plus the node's news.
/// </summary>
public class SourceController(NodeState state, IHubContext<NodeHub> hub) : NodeController(state)
{
    [HttpGet]
    public ActionResponse<NodeConfig[]> GetNodeConfigs() => new([new NodeConfig
    {
        Url = $"{Request.Scheme}://{Request.Host}/", NodeName = State.Settings.NodeName, PrimaryNode = true,
        SourceNames = State.Settings.Sources.Select(x => x.Name).ToArray(),
    }]);

    [HttpGet]
    public ActionResponse<SourceState[]> GetUserSourceStates() => new(States(State, Caller));

    [HttpPost]
    public ActionResponse<bool> SetSourceState([FromBody] SourceState request)
    {
        var user = Caller;
        lock (user)
        {
            // The Sources dialog sends the source's state; the config editor sends its config's id.
            var name = request.Name ?? user.SourceConfigs.GetValueOrDefault(request.Id ?? "")?.SourceName;
            if (name == null || !user.SourceStates.TryGetValue(name, out var stored)) return new ActionResponse<bool>(false);
            stored.IsActive = stored.IsRunning = request.IsActive;
            stored.DefaultAccount = request.DefaultAccount ?? stored.DefaultAccount;
            return new ActionResponse<bool>(true);
        }
    }

    [HttpPost]
    public ActionResponse<SourceConfig> GetSourceConfig([FromBody] string id)
    {
        lock (Caller) return new(Caller.SourceConfigs.GetValueOrDefault(id ?? ""));
    }

    /// <summary>Stores the config; with no exchange behind the node, its account is the config's username.</summary>
    [HttpPost]
    public ActionResponse<SourceConfig> AddUpdateConfig([FromBody] SourceConfig config)
    {
        var user = Caller;
        lock (user)
        {
            if (config.SourceName == null || !user.SourceStates.ContainsKey(config.SourceName)) return new ActionResponse<SourceConfig>("Unknown source");
            if (string.IsNullOrEmpty(config.Id)) config.Id = Guid.NewGuid().ToString("N");
            config.ContainerName = user.UserId;
            user.SourceConfigs[config.Id] = config;
            var account = user.Accounts.FirstOrDefault(x => x.Key == config.Id);
            if (account == null) user.Accounts.Add(account = new Account { Key = config.Id });
            account.SourceName = config.SourceName;
            account.AccountNumber = config.Username;
            account.LastUpdate = DateTime.UtcNow;
            account.IsDefault = config.DefaultAccount == config.Username || !user.Accounts.Any(x => x != account && x.SourceName == config.SourceName);
            if (account.IsDefault) user.SourceStates[config.SourceName].DefaultAccount = config.Username;
            return new ActionResponse<SourceConfig>(config);
        }
    }

    [HttpPost]
    public ActionResponse<bool> DeleteAccount([FromBody] SourceConfig config)
    {
        var user = Caller;
        lock (user)
        {
            user.Accounts.RemoveAll(x => x.Key == config.Id);
            return new ActionResponse<bool>(user.SourceConfigs.Remove(config.Id ?? ""));
        }
    }

    /// <summary>An empty source name means the accounts of every source.</summary>
    [HttpPost]
    public ActionResponse<Account[]> GetAccounts([FromBody] string sourceName)
    {
        lock (Caller) return new(Caller.Accounts.Where(x => string.IsNullOrEmpty(sourceName) || x.SourceName == sourceName).ToArray());
    }

    [HttpPost]
    public ActionResponse<bool> UpdateDefaultAccount([FromBody] Account account)
    {
        var user = Caller;
        lock (user)
        {
            var accounts = user.Accounts.Where(x => x.SourceName == account.SourceName).ToList();
            if (!accounts.Any(x => x.AccountNumber == account.AccountNumber)) return new ActionResponse<bool>(false);
            accounts.ForEach(x => x.UpdateDefault(x.AccountNumber == account.AccountNumber));
            if (user.SourceStates.TryGetValue(account.SourceName, out var source)) source.DefaultAccount = account.AccountNumber;
            return new ActionResponse<bool>(true);
        }
    }

    /// <summary>
    /// Trades the given positions out at the instrument's quote (positions are computed from the
    /// caller's trades), under the strategy name of the position's latest trade; the trades are
    /// pushed to the caller's connections as OnTradeOrderData.
    /// </summary>
    [HttpPost]
    public async Task<ActionResponse<bool>> ClosePositions([FromBody] PositionData[] positions)
    {
        var user = Caller;
        var now = DateTime.UtcNow;
        List<TradeOrderData> trades = [];
        lock (user)
        {
            foreach (var account in user.Accounts)
                foreach (var p in State.Positions(user, account, now).Positions.Where(p => p.Quantity != 0 &&
                    positions.Any(x => x.SourceName == account.SourceName && x.Symbol == p.Symbol && (x.AccountNo == null || x.AccountNo == account.AccountNumber))))
                {
                    var row = State.Row(p.Identifier, now);
                    var traded = user.Trades.Where(x => x.AccountNo == account.AccountNumber && x.SourceName == account.SourceName && x.Identifier == p.Identifier)
                        .MaxBy(x => x.CreatedOn);
                    trades.Add(State.Trade(user, account.AccountNumber, p.Identifier, p.Quantity > 0 ? Side.Sell : Side.Buy,
                        p.Quantity > 0 ? row.BidPrice : row.AskPrice, Math.Abs(p.Quantity), new OrderData { StrategyName = traded?.StrategyName }));
                }
        }
        if (trades.Count > 0) await MarketPusher.Push(State, hub, user, "OnTradeOrderData", trades.ToArray());
        return new ActionResponse<bool>(trades.Count > 0);
    }

    /// <summary>Headlines only; GetFullNews answers the body.</summary>
    [HttpGet]
    public ActionResponse<NewsData[]> GetAllNews()
    {
        lock (State.News)
            return new(State.News.Select(x => new NewsData
            {
                Id = x.Id, Headline = x.Headline, Summary = x.Summary, CreatedOn = x.CreatedOn, ReferenceData = x.ReferenceData,
                SourceId = x.SourceId, Provider = x.Provider, Symbols = x.Symbols, Identifier = x.Identifier, SourceName = x.SourceName,
            }).ToArray());
    }

    [HttpPost]
    public ActionResponse<NewsData> GetFullNews([FromBody] NewsData news)
    {
        lock (State.News) return new(State.News.FirstOrDefault(x => x.Id == news.Id));
    }

    [HttpGet]
    public ActionResponse<bool> ClearNews()
    {
        lock (State.News) State.News.Clear();
        return new ActionResponse<bool>(true);
    }

    /// <summary>
    /// The user's source states as they stand now (also answered on the hub): a source the user has a
    /// config of carries that config's id, one without has none (the config editor offers it as new).
    /// </summary>
    public static SourceState[] States(NodeState state, NodeUser user)
    {
        var connections = state.Connections.Values.Count(x => x.UserId == user.UserId);
        lock (user)
        {
            foreach (var source in user.SourceStates.Values)
            {
                source.Id = user.SourceConfigs.Values.FirstOrDefault(x => x.SourceName == source.Name)?.Id;
                source.HasData = source.Id != null;
                source.TotalConnection = connections;
            }
            return user.SourceStates.Values.ToArray();
        }
    }
}
