/*
 * Renders a card holding a symbol autocomplete and a Close button, and uses it to choose the
 * instrument for the orderbook panel whose Config it shares with its parent. Each keystroke
 * reaches OnFiltering. It waits briefly, ignores queries shorter than three characters, loads the
 * instrument configs once and keeps them, and then returns the symbols that start with the query.
 * Picking an entry runs OnSearchFininsh. That method resolves the container through the stream
 * engine and subscribes its orderbook. It then fills Config, raises OnCloseEvent, loads the
 * source's accounts and finally raises OnInstrumentSelect.
 */
using Lanrafen.Model.Configs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SeldaTia.Component.Pages.DockApp.Orderbooks
{
    public class OrderbookSearchPopup : ComponentBase
    {
        [Parameter]
        public OrderbookPanelConfig Config { get; set; } = null!;

        [Parameter]
        public EventCallback OnCloseEvent { get; set; }

        [Parameter]
        public EventCallback OnInstrumentSelect { get; set; }

        /// <summary>
        /// Holds the instrument configs for filtering. It stays empty until a query of at least
        /// three characters arrives, then is loaded once. A failed load leaves it empty, so the
        /// next qualifying query tries again.
        /// </summary>
        private InstrumentConfig[] configs = Array.Empty<InstrumentConfig>();

        private InstrumentConfig? SelectedConfig;

        /// <summary>
        /// The injected instrument engine viewed as a stream engine; the `as` cast yields null when
        /// that object does not implement IInstrumentStreamEngine.
        /// </summary>
        private Interfaces.IInstrumentStreamEngine? _stream => _instrument as Interfaces.IInstrumentStreamEngine;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudCard>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<MudCardContent>(2);
                card.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<MudAutocomplete<InstrumentConfig>>(4);
                    // The list shows SymbolSourceMarket, but OnFiltering matches only on Symbol.
                    content.AddComponentParameter(5, "ToStringFunc", new Func<InstrumentConfig?, string?>(x => x?.SymbolSourceMarket));
                    content.AddComponentParameter(6, "Value", SelectedConfig);
                    // Selection changes go to OnSearchFininsh, which also writes SelectedConfig,
                    // so the displayed Value follows the pick.
                    content.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<InstrumentConfig>(this, OnSearchFininsh));
                    content.AddComponentParameter(8, "Label", "Symbol");
                    content.AddComponentParameter(9, "MaxItems", (int?)30);
                    content.AddComponentParameter(10, "Dense", true);
                    content.AddComponentParameter(11, "Margin", Margin.Dense);
                    content.AddComponentParameter(12, "Class", "mx-auto my-2 w-100");
                    content.AddComponentParameter(13, "Variant", Variant.Outlined);
                    content.AddComponentParameter(14, "SearchFunc", new Func<string, System.Threading.CancellationToken, Task<IEnumerable<InstrumentConfig>>>(OnFiltering));
                    content.CloseComponent();
                }));
                card.CloseComponent();
                card.AddMarkupContent(15, "\n    ");
                card.OpenComponent<MudCardActions>(16);
                card.AddAttribute(17, "ChildContent", (RenderFragment)(actions =>
                {
                    actions.OpenComponent<MudButton>(18);
                    actions.AddComponentParameter(19, "Class", "ms-auto me-0");
                    actions.AddComponentParameter(20, "Size", Size.Small);
                    actions.AddComponentParameter(21, "Color", Color.Error);
                    actions.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePopup));
                    actions.AddAttribute(23, "ChildContent", (RenderFragment)(button => button.AddContent(24, "Close")));
                    actions.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// ShowSearch is cleared before OnCloseEvent fires, so the parent's handler already sees
        /// the popup flagged as hidden.
        /// </summary>
        private async void ClosePopup()
        {
            Config.ShowSearch = false;
            await OnCloseEvent.InvokeAsync();
        }

        /// <summary>
        /// A cleared selection (null) only resets SelectedConfig. The same happens when no
        /// container is found for the identifier: Config is left unchanged and neither callback
        /// fires.
        /// </summary>
        private async void OnSearchFininsh(InstrumentConfig? config)
        {
            SelectedConfig = config;
            if (SelectedConfig is not null)
            {
                var instrument = await _stream!.GetInstrumentContainer(SelectedConfig.Identifier);
                if (instrument is not null)
                {
                    // The orderbook subscription is requested before Config.Instrument is set, and
                    // Config.Instrument is set before the popup closes.
                    await _instrument.SubscribeOrderbook(instrument.Identifier);
                    Config.Instrument = instrument;
                    Config.ShowSearch = false;

                    // close popup
                    await OnCloseEvent.InvokeAsync();

                    // This runs after the popup has closed. A failed account lookup yields an
                    // empty list, which makes CurrentAccount null.
                    var accounts = await _source.GetAccounts(instrument.SourceName);
                    Config.Accounts = accounts.Success ? accounts.Data : [];
                    Config.CurrentAccount = Config.Accounts.FirstOrDefault();
                    // Raised last, so listeners see Instrument, Accounts and CurrentAccount all
                    // set.
                    await OnInstrumentSelect.InvokeAsync();
                }
            }
        }

        private async Task<IEnumerable<InstrumentConfig>> OnFiltering(string? data, System.Threading.CancellationToken ct)
        {
            await Task.Delay(100);
            // A query such as "eu" or "   " returns no items, while "eur" goes on to the search.
            if (string.IsNullOrWhiteSpace(data) || data.Length < 3)
            {
                return Array.Empty<InstrumentConfig>();
            }

            if (configs.Length == 0)
            {
                var retval = await _instrument.GetInstrumentConfigs();
                configs = retval.Success ? retval.Data : Array.Empty<InstrumentConfig>();
            }

            // The prefix match ignores case, and results are ordered by symbol length, so the
            // query "eur" lists "EUR" (3) before "EURUSD" (6). OrderBy is stable, so symbols of
            // equal length keep the order in which they were loaded.
            return [.. configs
                .Where(x => x.Symbol.StartsWith(data, StringComparison.InvariantCultureIgnoreCase))
                .OrderBy(x => x.Symbol.Length)];
        }


        [Inject]
        private Interfaces.IOrderEngine _order { get; set; } = null!;

        [Inject]
        private Interfaces.ISourceEngine _source { get; set; } = null!;

        [Inject]
        private Interfaces.IInstrumentEngine _instrument { get; set; } = null!;
    }
}
