/*
 * Marks instrument configs in a bound observable list as active or inactive, based on the
 * comma-separated symbols of a chosen group, and lets single items be activated, deactivated or
 * searched by symbol prefix. When a source group is chosen, it is copied into a plain group with a
 * null Id, and its symbols are fetched through the injected engine if it has none. Changes are
 * pushed through CompleteUpdate on the list, and a CollectionChanged handler subscribed on first
 * render re-renders the component.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SeldaTia.Component.Pages.Tests
{
    public partial class TestPageInstrumentComponent : ComponentBase
    {
        [Inject]
        private IInstrumentEngine _instrument { get; set; } = null!;

        [Parameter]
        public InstrumentGroup[] _groups { get; set; } = null!;

        [Parameter]
        public SourceInstrumentGroup[] SourceGroups { get; set; } = null!;

        [Parameter]
        public ObservableList<InstrumentConfig> SelectedConfigs { get; set; } = new();

        [Parameter]
        public RenderFragment ChildContent { get; set; } = null!;

        InstrumentGroup? SelectedGroup;
        bool IsBusy;
        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender && SelectedConfigs is not null)
            {
                // InvokeAsync runs StateHasChanged on the component's dispatcher, whichever thread
                // raises the event.
                SelectedConfigs.CollectionChanged += (s, e) => InvokeAsync(StateHasChanged);
            }
        }

        private void ResetSelection()
        {
            OnSelectionChanged(null);
        }

        private async void OnSelectionChanged(InstrumentGroup? group)
        {
            SelectedGroup = group;
            // A null group clears every active flag instead of matching symbols.
            if (SelectedGroup is null)
            {
                foreach (var item in SelectedConfigs)
                {
                    item.IsActive = false;
                }

                SelectedConfigs.CompleteUpdate();
                await InvokeAsync(StateHasChanged);
                return;
            }

            IsBusy = true;

            InstrumentGroup? target = group;
            // The copy keeps the source group's name and symbols but drops its identity.
            if (group is SourceInstrumentGroup sourceInstrumentGroup)
            {
                target = new()
                {
                    Id = null,
                    Name = group.Name,
                    Symbols = group.Symbols,
                };

                // If the fetch fails, Symbols keeps its old value: an empty string deactivates
                // every item, while null leaves the flags untouched.
                if (string.IsNullOrEmpty(group.Symbols))
                {
                    var symbolsResp = await _instrument.ExpandInstrumentGroup(sourceInstrumentGroup);
                    if (symbolsResp.Success)
                    {
                        target.Symbols = symbolsResp.Data!.Symbols;
                    }
                }
            }
            else
            {
                target = group;
            }


            if (target?.Symbols is not null)
            {
                // For example, " AAPL, ,MSFT" splits into AAPL and MSFT, and an item stays active
                // only if its Identifier equals one of them exactly, case included.
                var symbols = target.Symbols.Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var item in SelectedConfigs)
                {
                    item.IsActive = symbols.Contains(item.Identifier);
                }
            }
            SelectedConfigs.CompleteUpdate();
            IsBusy = false;
            await InvokeAsync(StateHasChanged);
        }

        public Task<Dictionary<string, InstrumentConfig[]>> OnFiltering(string data)
        {
            // A case-insensitive prefix match, so "ms" finds "MSFT", with the matches grouped
            // under each SourceName key.
            var filter = SelectedConfigs
               .Where(x => x.Symbol.StartsWith(data, StringComparison.InvariantCultureIgnoreCase))
               .ToArray();

            Dictionary<string, InstrumentConfig[]> results = [];
            foreach (var dt in filter.GroupBy(x => x.SourceName))
            {
                results.Add(dt.Key, dt.ToArray());
            }
            return Task.FromResult(results);
        }

        private void SelectedItem(InstrumentConfig ins)
        {
            ins.IsActive = true;
            // Flags both the given instance and the list's entry with the same Identifier, and
            // flushes only when that entry exists.
            var target = SelectedConfigs.FirstOrDefault(x => x.Identifier == ins.Identifier);
            if (target is not null)
            {
                target.IsActive = true;
                SelectedConfigs.CompleteUpdate();
            }
        }

        private void RemoveItem(InstrumentConfig ins)
        {
            // A null item is ignored, but any other item triggers a flush even when it is not in
            // the list.
            if (ins is null) return;
            ins.IsActive = false;

            SelectedConfigs.CompleteUpdate();
        }
    }
}
