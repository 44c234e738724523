/*
 * Shows a grid of instruments whose rows come from the identifiers in WebContainer.Subscriptions.
 * Header menu actions add instruments through a search dialog or replace the whole list through a
 * list dialog. Row menu actions place orders, edit, remove or delete instruments. Most changes end
 * in RefreshGrid, which loads containers for the subscribed ids from the stream engine, merges
 * instruments sharing a non-empty base symbol into one aggregated parent row, and passes the rows
 * to the grid. Removing an aggregated row maps back to its child subscriptions through the base
 * symbol in the row id.
 */
using Lanrafen.Analytics;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.Orders;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SeldaTia.Component.Pages.DockApp.Instruments
{
    public partial class AdvancedInstrumentPanel : CustomPage
    {
        [Inject] private ISnackbar _snack { get; set; }
        [Inject] private GridStateProvider _gridState { get; set; }
        [Inject] private IInstrumentEngine _instrument { get; set; }
        [Inject] private IDialogService _dialog { get; set; }

        private UIGrid<InstrumentContainer> uGrid;

        /// <summary>
        /// The injected instrument engine cast to the stream interface. RefreshGrid and
        /// RemoveAction call through it, so they need the injected engine to implement that
        /// interface, because the as-cast yields null otherwise.
        /// </summary>
        private IInstrumentStreamEngine _streamEngine => _instrument as IInstrumentStreamEngine;

        /// <summary>
        /// A new list is built on each read, pairing each header label with a parameterless
        /// handler.
        /// </summary>
        private List<GridMenuItem> HeaderMenus
        {
            get
            {
                return new List<GridMenuItem>
                {
                    new GridMenuItem("Add Instrument", AddInstrument),
                    new GridMenuItem("Select Instruments", SelectInstrumentList),
                    new GridMenuItem("Edit Panel", EditPanel),
                };
            }
        }

        /// <summary>
        /// Each handler here takes the identifier string of the row it acts on.
        /// </summary>
        private List<GridMenuItem> RowMenus
        {
            get
            {
                return new List<GridMenuItem>
                {
                    new GridMenuItem("Place Order", PlaceOrderAction),
                    new GridMenuItem("Edit Instrument", EditPopAction),
                    new GridMenuItem("Remove Instrument", RemoveAction),
                    new GridMenuItem("Delete Instrument", DeleteAction),
                };
            }
        }
        /// <summary>
        /// Rows are loaded before the grid's id is registered with the grid state provider. Because
        /// this is async void, the caller cannot observe failures.
        /// </summary>
        public override async void OnLoaded()
        {
            base.OnLoaded();
            await RefreshGrid();
            _gridState.SubscribeInstrument(uGrid.Id);
        }

        public override async Task UpdateUI()
        {
        }

        private void EditPanel()
        {
            EditTabAction(_dialog, uGrid);
        }
        private async void AddInstrument()
        {
            // The popup gets OnInstrumentAdd as a callback. The dialog result is not read, so
            // additions reach this page only through that callback.
            var DialogParams = new DialogParameters()
            {
                ["ConfigAction"] = new System.Action<InstrumentConfig>(OnInstrumentAdd),
                ["SingleOnly"] = false,
            };
            await _dialog.ShowAsync<InstrumentSearchPopup>("Search Instruments", DialogParams);
        }
        private async void OnInstrumentAdd(InstrumentConfig config)
        {
            // Null configs and blank identifiers are ignored.
            if (config == null || string.IsNullOrWhiteSpace(config.Identifier))
            {
                return;
            }
            var resp = await _instrument.GetInstrumentConfig(config.Identifier);
            // A failed lookup is taken to mean the config is not stored yet. It is saved under
            // container name "User" and then read back, so the rest of the method works on the
            // stored copy rather than the dialog's object.
            if (!resp.Success)
            {
                config.ContainerName = "User";
                var respConfig = await _instrument.AddUpdateInstrumentConfig(config);
                if (!respConfig.Success)
                {
                    _snack.Add($"Unable to add {config.Symbol}", Severity.Error);
                    return;
                }
                var config2 = await _instrument.GetInstrumentConfig(config.Identifier);
                if (!config2.Success)
                {
                    _snack.Add($"Unable to load {config.Symbol}", Severity.Error);
                    return;
                }
                config = config2.Data;
                _snack.Add($"Subscribing {config.Symbol}", Severity.Success);
            }
            else
            {
                config = resp.Data;
                _snack.Add($"Adding existing subscription {config.Symbol}", Severity.Success);
            }
            // The case-insensitive check keeps ids differing only in case out of the list. The
            // Distinct in RefreshGrid is case-sensitive and would not merge them.
            if (!WebContainer.Subscriptions.Contains(config.Identifier, System.StringComparer.OrdinalIgnoreCase))
            {
                WebContainer.Subscriptions.Add(config.Identifier);
            }
            // The engine subscription is requested for both new and already stored configs.
            await _instrument.SubscribeInstrument(config);
            await RefreshGrid();
        }
        private async void SelectInstrumentList()
        {
            var options = new DialogOptions()
            {
                FullWidth = true,
                MaxWidth = MaxWidth.ExtraExtraLarge,
            };
            var dialogInstance = await _dialog.ShowAsync<InstrumentListPopup>("Instrument List", options);
            var result = await dialogInstance.Result;
            if (!result.Canceled)
            {
                // The list changes only when the dialog returns an InstrumentConfig array. Any
                // other data leaves it as it was.
                var configs = result.Data as InstrumentConfig[];
                if (configs != null)
                {
                    // The list is replaced wholesale, blank ids are dropped, and duplicates are
                    // merged ignoring case. For example, ["ab","AB",""," "] becomes ["ab"].
                    WebContainer.Subscriptions.Clear();
                    WebContainer.Subscriptions.AddRange(configs.Select(x => x.Identifier).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(System.StringComparer.OrdinalIgnoreCase));
                    await RefreshGrid();
                }
            }
        }
        private async Task RefreshGrid()
        {
            // Distinct uses the default comparer here, so it is case-sensitive.
            var parentIds = WebContainer.Subscriptions.Distinct().ToArray();
            // A null response leaves the grid's current rows untouched.
            var respCont = await _streamEngine.GetInstrumentContainers(parentIds);
            if (respCont != null)
            {
                var grp = new List<object>();
                foreach (var containerGrp in respCont.GroupBy(x => x.BaseSymbol))
                {
                    if (containerGrp.Any())
                    {
                        // A group with a single member, or with an empty base symbol, is shown as
                        // plain rows. Instruments without a base symbol are therefore never
                        // merged, even when several share that empty key.
                        if (containerGrp.Count() == 1 || string.IsNullOrEmpty(containerGrp.Key))
                        {
                            grp.AddRange(containerGrp);
                        }
                        else
                        {
                            // The first member supplies the source name and the key for the
                            // aggregate id. For example, grid id "g1" and base symbol "BTC" give
                            // "agg:g1:BTC", with the group's identifiers as its containers.
                            var parent = containerGrp.FirstOrDefault();
                            var id = $"agg:{uGrid.Id}:{parent.BaseSymbol}";
                            var children = containerGrp.Select(x => x.Identifier).ToArray();
                            var agg = new AggreatedInstrumentConfig()
                            {
                                Identifier = id,
                                SourceName = parent.SourceName,
                                Containers = children
                            };
                            // If the engine returns null, the whole group is left out of the grid.
                            // Its members are not shown as plain rows either.
                            var aggParent = await _streamEngine.SubscribeInstrumentsAggregated(agg);
                            if (aggParent != null)
                            {
                                // The members, ordered by source name, are attached to the parent
                                // under "children", next to the class and style entries used to
                                // render the parent and child rows.
                                var newChildren = containerGrp.OrderBy(x => x.SourceName).ToArray();
                                aggParent.InstrumentStyle = new Dictionary<string, object>()
                                {
                                    ["class"] = "adv-parent-row",

                                    ["children"] = (object)newChildren,
                                    ["style"] = new
                                    {
                                        parent = "color:#E3F2FD;font-weight:600",
                                        item = "color:#E3F2FD",
                                        itemSub = "color:#B0BEC5",
                                    }
                                };
                                grp.Add(aggParent);
                            }
                        }
                    }


                }
                // The row list holds both plain containers and aggregated parents, which is why it
                // is typed as List<object>.
                await uGrid.SetData(grp);
            }
        }
        private void PlaceOrderAction(string id)
        {
            // Only direct subscriptions can place orders. Aggregate row ids are not in the list,
            // so they do nothing here.
            if (!WebContainer.Subscriptions.Contains(id, System.StringComparer.OrdinalIgnoreCase)) { return; }
            var param = new DialogParameters()
            {
                ["Identifier"] = id,
            };
            var container = new DialogContainer<PlaceOrderPopup>(param, "Place Order");
            Provider.CreatePopup(container);
        }
        private async void EditPopAction(string id)
        {
            if (!WebContainer.Subscriptions.Contains(id, System.StringComparer.OrdinalIgnoreCase)) { return; }
            var resp = await _instrument.GetInstrumentConfig(id);
            // If the config cannot be loaded, the method returns without telling the user.
            if (!resp.Success) { return; }
            var param = new DialogParameters()
            {
                ["Config"] = resp.Data,
            };
            var options = new DialogOptions()
            {
                MaxWidth = MaxWidth.ExtraSmall,
                FullWidth = false,
                Position = DialogPosition.Center,
            };
            // The dialog result is not awaited, and no grid refresh follows an edit here.
            var dialogInstance = await _dialog.ShowAsync<InstrumentEditPopup>("Instrument", param, options);
        }
        private async void RemoveAction(string id)
        {
            // The row is removed from the grid before the list is checked, so both plain and
            // aggregate rows disappear.
            await uGrid.Remove(id);
            if (WebContainer.Subscriptions.Contains(id, System.StringComparer.OrdinalIgnoreCase))
            {
                WebContainer.Subscriptions.Remove(id);
            }
            else
            {
                // An id that is not a direct subscription is treated as an aggregate row. If the
                // id lacks the prefix, Replace returns it unchanged and the match below
                // runs on the whole id.
                var baseSymbol = id.Replace($"agg:{uGrid.Id}:", "");
                // For example, "agg:g1:BTC" becomes "BTC". Only the grid and the subscription list
                // change; engine subscriptions and stored configs stay in place.
                if (string.IsNullOrEmpty(baseSymbol)) { return; }
                // The children are the subscriptions whose instruments have this base symbol.
                var containers = await _streamEngine.GetInstrumentContainers(WebContainer.Subscriptions.ToArray());
                // A null response is treated as an empty set, which removes no children.
                var children = (containers ?? []).Where(x => x.BaseSymbol == baseSymbol).Select(x => x.Identifier).ToArray();
                foreach (var child in children)
                {
                    await uGrid.Remove(child);
                    WebContainer.Subscriptions.Remove(child);
                }
            }
        }
        private async void DeleteAction(string identifier)
        {
            // Only direct subscriptions can be deleted, so this does nothing for aggregate rows.
            if (!WebContainer.Subscriptions.Contains(identifier, System.StringComparer.OrdinalIgnoreCase)) { return; }
            var res = await _dialog.ShowMessageBox("Delete Instrument", "Are you sure you want to delete this instrument?", "Delete", null, "Cancel");
            // A null or false answer, from Cancel or from closing the box, aborts before anything
            // is removed.
            if (res == null || res.Value != true) { return; }
            // The row and subscription are dropped before the config lookup. If that lookup fails,
            // the instrument has already left the panel but its config stays stored.
            await uGrid.Remove(identifier);
            WebContainer.Subscriptions.Remove(identifier);
            var configResp = await _instrument.GetInstrumentConfig(identifier);
            if (!configResp.Success) { return; }
            // The engine subscription is cancelled before the stored config is deleted.
            await _instrument.UnsubscribeInstrument(configResp.Data);
            await _instrument.DeleteInstrumentConfig(configResp.Data);
            // The refresh regroups the remaining instruments. For example, if one of two
            // instruments sharing a base symbol is deleted, the survivor shows as a plain row
            // instead of an aggregate.
            await RefreshGrid();
        }
        public override async Task UpdateLayoutSettings()
        {
            // The grid's saved state goes into WebContainer, so the layout is kept with the rest
            // of the panel's settings.
            WebContainer.UIGridConfig = await uGrid.SaveState();
        }
    }
}
