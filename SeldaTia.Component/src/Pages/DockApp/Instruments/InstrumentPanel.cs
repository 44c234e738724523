/*
 * Shows a grid of streamed instrument quotes, built by hand in BuildRenderTree instead of markup.
 * On load it fetches containers for the ids in WebContainer.Subscriptions, sorts them by Symbol
 * and fills the grid. It then registers the grid with the grid state provider and starts streaming
 * for those ids. Header and row menus, the quick-list popover and the floating add button open
 * dialogs that add, remove, delete, edit or replace instruments, and the row-changing paths also
 * edit WebContainer.Subscriptions. UpdateLayoutSettings writes the grid's ids and saved state back
 * into WebContainer, and the next render reads that state again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanrafen.Analytics;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.Accounts;
using SeldaTia.Component.Pages.DockApp.Instruments;
using SeldaTia.Component.Pages.DockApp.Orders;
using SeldaTia.Component.Pages.Shared;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;

namespace SeldaTia.Component.Pages.DockApp.Instruments
{
    public class InstrumentPanel : CustomPage
    {
        /// <summary>
        /// SVG path markup passed as StartIcon to the floating button in the bottom-right corner.
        /// It holds path elements only, in the same form as MudBlazor icon strings.
        /// </summary>
        private const string AddIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";

        [Inject]
        private ISnackbar _snack { get; set; }

        [Inject]
        private ISourceEngine _source { get; set; }

        [Inject]
        private IInstrumentEngine _instrument { get; set; }

        [Inject]
        private GridStateProvider _gridState { get; set; }
        [Inject]
        private IDialogService _dialog { get; set; }

        /// <summary>
        /// The as cast yields null when the injected instrument engine does not also implement
        /// IInstrumentStreamEngine, and every call through _streamEngine would then throw. The cast
        /// runs again on each access.
        /// </summary>
        private IInstrumentStreamEngine _streamEngine => this._instrument as IInstrumentStreamEngine;

        /// <summary>
        /// Assigned only by the reference capture in BuildRenderTree, so it is null until the first
        /// render has run. OnLoaded and every menu action dereference it without a check.
        /// </summary>
        private UIGrid<InstrumentContainer> uGrid = null;
        /// <summary>
        /// Last identifier sent to TriggerSelectionUpdate, kept so that clicking the same symbol
        /// again sends no repeat notification.
        /// </summary>
        private string selectedId;
        /// <summary>
        /// A new list is built on each access, so every render hands the grid fresh items. These
        /// handlers take no argument, unlike the row handlers.
        /// </summary>
        private List<GridMenuItem> HeaderMenus
        {
            get
            {
                return new List<GridMenuItem>()
                {
                    new GridMenuItem("Add Instrument", AddAction),
                    new GridMenuItem("Open List", ShowListPanel),
                    new GridMenuItem("Edit Panel", ShowEditPanel),
                    new GridMenuItem("Edit List",OpenListAction),
                    new GridMenuItem("View Nordnet Extra", OpenNordnetSymbols),
                    new GridMenuItem("View All Instrument", OpenInstrumentInfos),
                };
            }
        }

        /// <summary>
        /// Each handler receives the identifier of the row the menu was opened on, which comes from
        /// the hidden primary-key Identifier column.
        /// </summary>
        private List<GridMenuItem> RowMenus
        {
            get
            {
                return new List<GridMenuItem>()
                {
                    new GridMenuItem("Place Order", PlaceOrderAction),
                    new GridMenuItem("Edit Instrument",EditPopAction),
                    new GridMenuItem("Remove Instrument",RemoveAction),
                    new GridMenuItem("Delete Instrument",DeleteAction)
                };
            }
        }

        /// <summary>
        /// The method is async void, so the caller cannot await it or observe its exceptions. Rows
        /// are loaded first, then the grid id is registered, then streaming starts. When the engine
        /// returns null, the grid stays empty but both subscriptions still happen. Example: with
        /// Subscriptions ["B","A"], the rows appear ordered by Symbol, not in list order.
        /// </summary>
        public override async void OnLoaded()
        {
            base.OnLoaded();
            InstrumentContainer[] symbolResp = await _streamEngine.GetInstrumentContainers(WebContainer.Subscriptions.ToArray());
            if (symbolResp != null)
            {
                symbolResp = symbolResp.OrderBy(x => x.Symbol).ToArray();
                await uGrid.SetData(symbolResp);
            }
            _gridState.SubscribeInstrument(uGrid.Id);
            await _streamEngine.SubscribeInstruments(WebContainer.Subscriptions.ToArray());
        }

        /// <summary>
        /// Bound to the popover's Open parameter. ShowListPanel sets it to true and OnListSelect
        /// sets it back to false.
        /// </summary>
        private bool ShowList = false;
        /// <summary>
        /// The re-render through InvokeAsync is what opens the popover. Without it, the flag change
        /// would only show at some later render.
        /// </summary>
        private async void ShowListPanel()
        {
            ShowList = true;
            await InvokeAsync(StateHasChanged);
        }

        private void ShowEditPanel()
        {
            EditTabAction(_dialog, uGrid);
        }

        /// <summary>
        /// Removes only local state, the row and its id in Subscriptions. The stored config and the
        /// engine subscription stay in place, unlike in DeleteAction.
        /// </summary>
        private async void RemoveAction(string id)
        {
            await uGrid.Remove(id);
            WebContainer.Subscriptions.Remove(id);
        }

        /// <summary>
        /// A failed config lookup ends the action silently. The "Config" key must match a parameter
        /// name on InstrumentEditPopup.
        /// </summary>
        private async void EditPopAction(string id)
        {
            var configResp = await _instrument.GetInstrumentConfig(id);
            if (!configResp.Success) return;
            DialogParameters parameters = new()
                {
                    ["Config"] = configResp.Data,
                };
            var options = new DialogOptions()
            {
                MaxWidth = MaxWidth.ExtraSmall,
                FullWidth = false,
                Position = DialogPosition.Center,
            };
            await _dialog.ShowAsync<InstrumentEditPopup>("Instrument", parameters, options);
        }

        /// <summary>
        /// Wired as the ButtonCommand of the HasNews column. A dialog opens only when the request
        /// succeeds and returns at least one article; otherwise nothing happens.
        /// </summary>
        private async void NewsAction(string id)
        {
            var newsResp = await _instrument.GetNewsByInstrument(id);
            if (newsResp.Success)
            {
                if (newsResp.Data.Length == 0)
                {
                    return;
                }
                DialogParameters parameters = new()
                {
                    ["NewsDatas"] = newsResp.Data,
                };
                await _dialog.ShowAsync<NewsArticlePopup>("News", parameters);
            }
        }

        /// <summary>
        /// Reached from the row menu and from a grid double-click, which drops the MouseEventArgs.
        /// Unlike the other dialogs, it goes through Provider.CreatePopup rather than _dialog.
        /// </summary>
        private void PlaceOrderAction(string id)
        {
            DialogParameters parameters = new()
                {
                    ["Identifier"] = id,
                };
            var container = new DialogContainer<PlaceOrderPopup>(parameters, "Place Order");
            Provider.CreatePopup(container);
        }

        /// <summary>
        /// The search popup gets OnInstrumentAdd as its "ConfigAction", so a chosen instrument
        /// flows into that method. This method never reads the dialog result.
        /// </summary>
        private async void AddAction()
        {
            var onAdd = new Action<InstrumentConfig>(OnInstrumentAdd);
            DialogParameters parameters = new()
                {
                    ["ConfigAction"] = onAdd,
                };
            await _dialog.ShowAsync<InstrumentSearchPopup>("Instrument", parameters);
        }

        /// <summary>
        /// The row and subscription are removed before the config lookup, so a failed lookup still
        /// leaves them gone while engine state is untouched. The engine unsubscribe runs before the
        /// config is deleted.
        /// </summary>
        private async void DeleteAction(string identifier)
        {
            await uGrid.Remove(identifier);
            WebContainer.Subscriptions.Remove(identifier);
            var configResp = await _instrument.GetInstrumentConfig(identifier);
            if (!configResp.Success)
            {
                return;
            }
            await _instrument.UnsubscribeInstrument(configResp.Data);
            await _instrument.DeleteInstrumentConfig(configResp.Data);
        }

        /// <summary>
        /// An instrument already in the grid returns at once, which prevents duplicate rows. The id
        /// is added to Subscriptions before the config check. When no config is stored, one is
        /// saved with ContainerName "User" and read back; if that read fails, the method returns
        /// without adding a row. When a config exists, the stored copy is used instead. Either way
        /// it then subscribes in the engine, waits, reads the container, adds the row and starts
        /// streaming.
        /// </summary>
        private async void OnInstrumentAdd(InstrumentConfig config)
        {
            var gData = await uGrid.GetData(config.Identifier);
            if (gData != null)
            {
                return;
            }
            if (!WebContainer.Subscriptions.Contains(config.Identifier))
            {
                WebContainer.Subscriptions.Add(config.Identifier);
            }
            var configResp = await _instrument.GetInstrumentConfig(config.Identifier);
            if (!configResp.Success)
            {
                config.ContainerName = "User";
                await _instrument.AddUpdateInstrumentConfig(config);
                var newResp = await _instrument.GetInstrumentConfig(config.Identifier);
                if (newResp.Success)
                {
                    config = newResp.Data;
                    this._snack.Add($"Subscribing {config.Symbol}",Severity.Success);
                }
                else
                {
                    return;
                }
            }
            else
            {
                config = configResp.Data;
                this._snack.Add($"Addding existing subscription {config.Symbol}",Severity.Success);
            }
            await _instrument.SubscribeInstrument(config);
            // A fixed one-second pause after SubscribeInstrument is the only wait before the
            // container is read.
            await Task.Delay(1000);
            var symbolResp = await _streamEngine.GetInstrumentContainer(config.Identifier);
            await uGrid.AddData(new InstrumentContainer[] { symbolResp });
            await _streamEngine.SubscribeInstruments(new string[] { config.Identifier });
        }

        /// <summary>
        /// Only a result that is not canceled and whose Data is an InstrumentConfig[] reaches
        /// OnListSelect. Any other data type fails the as cast and is ignored.
        /// </summary>
        private async void OpenListAction()
        {
            var options = new DialogOptions()
            {
                FullWidth = true,
                MaxWidth = MaxWidth.Large
            };
            var dialog = await _dialog.ShowAsync<InstrumentListPopup>("Instrument List", options);
            var result = await dialog.Result;
            if (result.Canceled == false)
            {
                InstrumentConfig[] configs = result.Data as InstrumentConfig[];
                if (configs != null)
                {
                    OnListSelect(configs);
                }
            }
        }

        /// <summary>
        /// Replaces the whole watch list. The popover flag is cleared first, even for empty input.
        /// A null response leaves the grid and Subscriptions unchanged. Subscriptions is rebuilt
        /// from the returned containers, not the requested configs: if A, B and C are requested and
        /// containers for A and C come back, it becomes [A, C]. When this runs through the
        /// popover's EventCallback, Blazor re-renders afterward, which closes the popover.
        /// </summary>
        private async void OnListSelect(InstrumentConfig[] configs)
        {
            this.ShowList = false;
            if (configs == null || configs.Length == 0)
            {
                return;
            }
            string[] symbols = configs.Select(x => x.Identifier).ToArray();
            var symbolResp = await _streamEngine.GetInstrumentContainers(symbols);
            if (symbolResp == null)
            {
                return;
            }
            WebContainer.Subscriptions.Clear();
            WebContainer.Subscriptions.AddRange(symbolResp.Select(x => x.Identifier));
            await uGrid.SetData(symbolResp);
            await _streamEngine.SubscribeInstruments(WebContainer.Subscriptions.ToArray());
        }

        private async void OpenInstrumentInfos()
        {
            await _dialog.ShowAsync<AllSymbolInfoPopup>();
        }

        /// <summary>
        /// A state of "grey" is rewritten to "#808080", and either form suppresses the
        /// notification. For any other state, Provider is told only when the identifier differs
        /// from selectedId. With a state such as "#ff0000", clicking X twice sends one update.
        /// </summary>
        private void OnSelectionChanged(string identifier)
        {
            if (WebContainer.componentState.state == "grey")
            {
                WebContainer.componentState.state = "#808080";
            }
            if (WebContainer.componentState.state != "#808080")
            {
                if (selectedId != identifier)
                {
                    Provider.TriggerSelectionUpdate(WebContainer.componentState.state, identifier);
                    selectedId = identifier;
                }
            }
        }

        private async void OpenNordnetSymbols()
        {
            await _dialog.ShowAsync<NordnetSymbolInfos>();
        }

        /// <summary>
        /// Snapshots the grid's ids into Subscriptions; a null id list leaves Subscriptions
        /// unchanged. The saved grid state goes into UIGridConfig, which BuildRenderTree passes
        /// back as Webstate.
        /// </summary>
        public override async Task UpdateLayoutSettings()
        {
            var gridIds = await uGrid.GetIds();
            if (gridIds != null)
            {
                WebContainer.Subscriptions.Clear();
                WebContainer.Subscriptions.AddRange(gridIds);
            }
            this.WebContainer.UIGridConfig = await uGrid.SaveState();
        }

        /// <summary>
        /// Sequence numbers are fixed literals per call site, as Blazor's diffing expects, so any
        /// new component needs new unique numbers. Each ChildContent fragment has its own numbering
        /// from 0.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<UIGrid<InstrumentContainer>>(0);
            builder.AddComponentParameter(1, "Webstate", WebContainer.UIGridConfig);
            builder.AddComponentParameter(2, "HeaderMenus", HeaderMenus);
            builder.AddComponentParameter(3, "RowMenus", RowMenus);
            builder.AddComponentParameter(4, "OnDoubleClick", new Action<string, MouseEventArgs>((s, e) => PlaceOrderAction(s)));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)BuildColumns);
            // Runs on each render and stores the grid instance that OnLoaded and the actions use.
            builder.AddComponentReferenceCapture(6, value => uGrid = (UIGrid<InstrumentContainer>)value);
            builder.CloseComponent();

            builder.OpenComponent<MudPopover>(7);
            builder.AddComponentParameter(8, "AnchorOrigin", Origin.TopRight);
            builder.AddComponentParameter(9, "Open", ShowList);
            builder.AddComponentParameter(10, "TransformOrigin", Origin.TopRight);
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<InstrumentQuickListPopup>(0);
                content.AddComponentParameter(1, "OnListSelected", EventCallback.Factory.Create<InstrumentConfig[]>(this, OnListSelect));
                content.CloseComponent();
            }));
            builder.CloseComponent();

            // Floating button pinned to the bottom-right corner. It calls AddAction, the same as
            // the "Add Instrument" header item.
            builder.OpenComponent<MudFab>(12);
            builder.AddComponentParameter(13, "Style", "right:0;bottom:0;position:absolute");
            builder.AddComponentParameter(14, "Size", Size.Small);
            builder.AddComponentParameter(15, "Color", Color.Transparent);
            builder.AddComponentParameter(16, "StartIcon", AddIconSvg);
            builder.AddComponentParameter(17, "IconSize", Size.Small);
            builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAction));
            builder.CloseComponent();
        }

        /// <summary>
        /// Columns are added in the order written here. Identifier is the hidden primary key that
        /// supplies the ids passed to row handlers. Some columns take a fixed DecimalPoint and
        /// others name a record field through DecimalField. The ButtonIcon values contain ${...}
        /// expressions over record fields.
        /// </summary>
        private void BuildColumns(RenderTreeBuilder builder)
        {
            AddColumn(builder, 0, ("Field", "Identifier"), ("Hidden", true), ("PrimaryKey", true), ("Header", "Identifier"));
            AddColumn(builder, 1, ("Field", "DailyChange"), ("DecimalPoint", (int?)2), ("Align", UIAlign.Right), ("Header", "+/-%"));
            AddColumn(builder, 2, ("Field", "HasNews"), ("Header", "N"), ("ButtonIcon", "${!record.HasNews?' ':'newspaper'}"),
                ("ButtonKey", "HasNews"), ("ClassId", "ms-2"), ("ButtonCommand", new Action<string>(NewsAction)));
            AddColumn(builder, 3, ("Field", "FlagImage"), ("Header", "C"), ("ButtonIcon", "logos/${record.FlagImage}.png"));
            // Clicks on the Symbol column are routed to OnSelectionChanged.
            AddColumn(builder, 4, ("Field", "Symbol"), ("Sortable", true), ("RowToolTip", "SymbolToolTip"),
                ("ButtonCommand", new Action<string>(x => OnSelectionChanged(x))), ("Align", UIAlign.Left), ("Header", "Symbol"));
            AddColumn(builder, 5, ("Field", "BidVolume"), ("Header", "Bid#"), ("DecimalField", "VolumeTickLength"), ("Align", UIAlign.Right));
            AddColumn(builder, 6, ("Field", "BidPrice"), ("Header", "Bid"), ("DecimalField", "PriceTickLength"), ("Align", UIAlign.Right));
            AddColumn(builder, 7, ("Field", "LastPrice"), ("Header", "Last"), ("DecimalField", "PriceTickLength"), ("Align", UIAlign.Right));
            AddColumn(builder, 8, ("Field", "AskPrice"), ("Header", "Ask"), ("DecimalField", "PriceTickLength"), ("Align", UIAlign.Right));
            AddColumn(builder, 9, ("Field", "AskVolume"), ("Header", "Ask#"), ("DecimalField", "VolumeTickLength"), ("Align", UIAlign.Right));
            AddColumn(builder, 10, ("Field", "FundingRate"), ("Header", "F#"), ("Hidden", true), ("Align", UIAlign.Right));
            AddColumn(builder, 11, ("Field", "OpenInterest"), ("Header", "OI"), ("Hidden", true), ("DecimalPoint", (int?)2), ("Align", UIAlign.Right));
            AddColumn(builder, 12, ("Field", "MarkPrice"), ("DecimalField", "PriceTickLength"), ("Header", "MarkPrice"), ("Hidden", true), ("Align", UIAlign.Right));
            AddColumn(builder, 13, ("Field", "IndexPrice"), ("Header", "IndexPrice"), ("Hidden", true), ("DecimalField", "PriceTickLength"), ("Align", UIAlign.Right));
            AddColumn(builder, 14, ("Field", "ForexRate"), ("Header", "FX"), ("Hidden", true), ("Align", UIAlign.Right));
            AddColumn(builder, 15, ("Field", "Market"), ("Header", "Market"), ("Align", UIAlign.Left));
            AddColumn(builder, 16, ("Field", "Vwap"), ("Header", "Vwap"), ("Hidden", true), ("DecimalPoint", (int?)2), ("Align", UIAlign.Right));
            AddColumn(builder, 17, ("Field", "DailyVolume"), ("Header", "Volume"), ("Hidden", true), ("Align", UIAlign.Right));
            AddColumn(builder, 18, ("Field", "DailyTurnOver"), ("Header", "Turnover"), ("Hidden", true), ("Align", UIAlign.Right));
        }

        /// <summary>
        /// Each column sits in its own region, so its inner sequence numbers restart at 0 without
        /// colliding with other columns. The parameter sequences i+1 stay stable because each call
        /// site passes a fixed number of tuples; for example, the Identifier column has four,
        /// giving 1 to 4. Names are passed as given, and a name that is not a UIColumn parameter
        /// makes Blazor throw when rendering.
        /// </summary>
        private static void AddColumn(RenderTreeBuilder builder, int sequence, params (string Name, object Value)[] parameters)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<UIColumn>(0);
            for (int i = 0; i < parameters.Length; i++)
            {
                builder.AddComponentParameter(i + 1, parameters[i].Name, parameters[i].Value);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }
}
