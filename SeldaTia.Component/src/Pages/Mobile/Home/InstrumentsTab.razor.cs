/*
 * Backs a mobile tab that lists instruments by group and lets the user search for one and open it.
 * On first render it builds a "Favourite" group from the saved "MobileInstruments" setting, starts
 * loading it, and then appends the groups returned by the instrument engine. Loading a group swaps
 * the shown list for stream containers sorted by symbol. CurrentGroup discards results that arrive
 * after another group has been chosen.
 */
using Lanrafen.Model.Configs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Pages.Mobile.Instrument;
using MudBlazor;

namespace SeldaTia.Component.Pages.Mobile.Home
{
    public partial class InstrumentsTab
    {
        [Inject]
        MobileUINavigator _mobileNav { get; set; }
        [Inject]
        IInstrumentEngine _instrument { get; set; }
        InstrumentContainer[] Instruments = [];
        readonly List<InstrumentGroup> InstrumentGroups = [];
        InstrumentGroup CurrentGroup;
        bool IsBusy = true;

        IInstrumentStreamEngine _insStream { get => _instrument as IInstrumentStreamEngine; }

        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                InstrumentGroup favourite = new() { Name = "Favourite", Symbols = string.Join(',', _mobileNav.GetSettings("MobileInstruments")) };
                InstrumentGroups.Add(favourite);
                // This call is not awaited, so the favourite load and the group fetch run at the
                // same time.
                LoadInstruments(favourite);
                var result = await _instrument.GetInstrumentGroups();
                if (result.Success)
                {
                    InstrumentGroups.AddRange(result.Data);
                }

                IsBusy = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        async void LoadInstruments(InstrumentGroup group)
        {
            // Groups are compared by reference, so picking the group that is already shown does
            // nothing.
            if (CurrentGroup == group)
            {
                return;
            }
            CurrentGroup = group;

            Instruments = [];
            IsBusy = true;
            if (!string.IsNullOrWhiteSpace(group.Symbols))
            {
                var instruments = group.Symbols.Split(',');
                var result = await _insStream.GetInstrumentContainers(instruments);
                // The await may finish after the user has switched groups, and this check drops
                // that stale result.
                if (CurrentGroup != group)
                {
                    return;
                }
                if (result != null)
                {
                    Instruments = [.. result.OrderBy(x => x.Symbol)];
                }
            }
            IsBusy = false;
            await InvokeAsync(StateHasChanged);
        }

        async Task<Dictionary<string, InstrumentConfig[]>> OnSearch(string search)
        {
            // Queries under two characters, such as "a", return empty without calling the engine.
            if (string.IsNullOrEmpty(search) || search.Length < 2)
            {
                return [];
            }

            var result = await _instrument.SearchSourceInstrument(search);
            if (result.Success)
            {
                // Matches are keyed by SourceName, so two hits from one source become one key
                // holding an array of two.
                return result.Data.GroupBy(x => x.SourceName).ToDictionary(x => x.Key, x => x.ToArray());
            }

            return [];
        }
        void SelectedItem(string identifier)
        {
            Dictionary<string, object> param = new()
            {
                ["Identifier"] = identifier
            };
            _mobileNav.Navigate<MobileInstrument>(param);
        }
    }
}
