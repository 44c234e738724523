/*
 * Keeps a map from each grid's id to the one update kind it listens to, and on the first
 * subscription registers four push handlers with the node factory. Each push is serialized to a
 * JSON array and sent through JS interop to every grid mapped to that push's kind. Ticker pushes
 * are keyed by the identifier of their first row.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.JSInterop;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;

namespace SeldaTia.Component.Containers
{
    /// <summary>
    /// Sends the server's grid pushes to the grids that asked for them. A grid listens to one kind:
    /// instruments, strategies, portfolios, or a custom key such as "Ticker_" + identifier.
    /// </summary>
    public class GridStateProvider(NodeFactory factory, IJSRuntime js) : IGridDataHub
    {
        private const string Instruments = "Instrument";
        private const string Strategies = "Strategy";
        private const string Portfolios = "Portfolio";

        /// <summary>
        /// Keyed by grid id, so a grid holds one kind at a time; subscribing it again with another
        /// key replaces the old one.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _grids = new();
        private bool _subscribed;

        public void SubscribeInstrument(string gridId) => Subscribe(Instruments, gridId);

        public void SubscribeStrategy(string gridId) => Subscribe(Strategies, gridId);

        public void SubscribePortfolio(string gridId) => Subscribe(Portfolios, gridId);

        public void SubscribeCustom(string key, string gridId) => Subscribe(key, gridId);

        public void Unsubscribe(string gridId) => _grids.TryRemove(gridId, out _);

        private async void Subscribe(string key, string gridId)
        {
            _grids[gridId] = key;
            // The flag is set before the awaits, so the handlers are registered once and later
            // subscriptions only record their grid; Unsubscribe leaves the handlers registered.
            if (_subscribed) return;
            _subscribed = true;
            await factory.Subscribe<JsonElement>(data => OnInstrumentUpdate(data), nameof(OnInstrumentUpdate));
            await factory.Subscribe<JsonElement>(data => OnStrategyUpdate(data), nameof(OnStrategyUpdate));
            await factory.Subscribe<JsonElement>(data => OnPortfolioUpdate(data), nameof(OnPortfolioUpdate));
            await factory.Subscribe<JsonElement>(data => OnTickerUpdate(data), nameof(OnTickerUpdate));
        }

        private async Task Push(string key, object data)
        {
            // Example: a single row serializing to {"Bid":1} is wrapped below into [{"Bid":1}],
            // while a list already starts with '[' and is sent as it is.
            var json = JsonSerializer.Serialize(data);
            // Rows are sent as one JSON array, as UIGrid.AddUpdateDatas sends them.
            if (!json.StartsWith('[')) json = $"[{json}]";
            // Each matching grid gets its own awaited interop call, one after another; with no
            // grid on this key nothing is sent.
            foreach (var grid in _grids.Where(x => x.Value == key).Select(x => x.Key))
                await js.InvokeVoidAsync("BlazorUIGrid.addUpdateDatas", grid, json);
        }

        public Task OnPortfolioUpdate(object portfolioData) => Push(Portfolios, portfolioData);

        public Task OnStrategyUpdate(object strategyData) => Push(Strategies, strategyData);

        public Task OnInstrumentUpdate(object instrumentData) => Push(Instruments, instrumentData);

        public Task OnTickerUpdate(object tickerData)
        {
            // A ticker row names its instrument, whose ticker grids get it.
            var element = JsonSerializer.SerializeToElement(tickerData);
            // An empty array yields a default element whose kind is not Object, so nothing is
            // pushed; for [{"Identifier":"X"},...] the whole batch goes to the grids subscribed
            // with "Ticker_X".
            var first = element.ValueKind == JsonValueKind.Array ? element.EnumerateArray().FirstOrDefault() : element;
            return first.ValueKind == JsonValueKind.Object && first.TryGetProperty("Identifier", out var id)
                ? Push("Ticker_" + id.GetString(), tickerData)
                : Task.CompletedTask;
        }
    }
}
