/*
 * Backs a dialog for editing a strategy configuration. After the first render it loads time
 * templates, instrument groups, accounts and instrument configs, then selects the matching time
 * template and node. Legs come either from a whole instrument group, which replaces the existing
 * legs, or one at a time from a search; each gets an account for its source, multiplier and ratio
 * of 1, and the list is kept sorted by symbol. Saving validates the name, stores it, copies back
 * the id and node and registers the strategy, and the dialog closes with the config only if both
 * calls succeed.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;

using Microsoft.AspNetCore.Components;

using MudBlazor;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SeldaTia.Component.Pages.DockApp.StrategyEdits
{
    public partial class EditStrategyPage : ComponentBase
    {
        [Inject] private IInstrumentEngine _instrument { get; set; }
        [Inject] private IStrategyEngine _strategy { get; set; }
        [Inject] private UserStateProvider _provider { get; set; }
        [Inject] private ISourceEngine _source { get; set; }
        [Inject] private IDialogService _dialog { get; set; }
        [Inject] private ILayoutEngine _layout { get; set; }
        [Inject] private ISnackbar _snack { get; set; }

        readonly OrderType[] OrderTypes = Enum.GetValues<OrderType>();
        [Parameter]
        public StrategyConfig StrategyConfig { get; set; } = new StrategyConfig();

        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

        Lanrafen.Model.Configs.TimeTemplate[] TimeTemplates = [];
        Lanrafen.Model.Configs.TimeTemplate TimeTemplate=new TimeTemplate();
        InstrumentGroup[] InstrumentGroups = [];
        InstrumentGroup CurrentGroup = null;
        List<string> BasketGroups { get; set; } = [];
        InstrumentConfig[] AllConfigs = [];
        Account[] Accounts = [];
       
        private bool IsBusy = false;
        private string OldName = "";
        /// <summary>
        /// Being async void, this returns at the first await, so the arrays stay empty until all
        /// four loads finish in sequence; the final StateHasChanged then redraws. A failed response
        /// leaves its array empty.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                var timeTemplateResp = await _layout.GetTimeTemplates();
                var instrumentGrResp = await _instrument.GetInstrumentGroups();
                var accountResp= await _source.GetAccounts(null);
                var  allInsResp= await _instrument.GetInstrumentConfigs();

                AllConfigs = allInsResp.Success ? allInsResp.Data : [];
                TimeTemplates = timeTemplateResp.Success ? timeTemplateResp.Data : [];
                InstrumentGroups=instrumentGrResp.Success? instrumentGrResp.Data: [];
                Accounts = accountResp.Success ? accountResp.Data : [];
                // With no name match this sets TimeTemplate to null, replacing the instance
                // created at declaration, and TrySave then stores a null template name.
                TimeTemplate=TimeTemplates.FirstOrDefault(x=>x.Name==StrategyConfig.TimeTemplateName);
               
                OldName = StrategyConfig.Name;
                // A node missing from the provider's list is replaced by the first listed node, or
                // by null when the list is empty.
                if (_provider.Nodes.FirstOrDefault(x=>x==StrategyConfig.Node)==null)
                {
                    StrategyConfig.Node = _provider.Nodes.FirstOrDefault();
                }
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// A null group only clears CurrentGroup and keeps the legs. A non-null group rebuilds the
        /// legs from its comma-separated Symbols, skipping identifiers not found in AllConfigs.
        /// </summary>
        async void OnInstrumentGroupSelected(InstrumentGroup group)
        {
            CurrentGroup = group;
            if (CurrentGroup != null)
            {
                StrategyConfig.Legs.Clear();
                foreach (var id in group.Symbols.Split(','))
                {
                    var instrument = AllConfigs.FirstOrDefault(x => x.Identifier==id);
                    if (instrument != null)
                    {
                        LegConfig config = new LegConfig(instrument);
                        // The account is the source's default account, else its first account;
                        // with neither, AccountNumber keeps whatever LegConfig set.
                        var account = Accounts.Where(x=>x.SourceName==config.SourceName).FirstOrDefault(x => x.IsDefault);
                        account??= Accounts.Where(x => x.SourceName == config.SourceName).FirstOrDefault();
                        if(account!=null) config.AccountNumber = account.AccountNumber;    
                        config.Multiplier = config.Ratio = 1;
                        StrategyConfig.Legs.Add(config);
                        // Sorting after every add gives the same order as one sort at the end,
                        // using a culture-sensitive string comparison of Symbol.
                        StrategyConfig.Legs.Sort((x, y) =>
                        {
                            return x.Symbol.CompareTo(y.Symbol);
                        });

                    }
                }
                await InvokeAsync(StateHasChanged);
            }
        }

        async void SaveAction()
        {
            if (await TrySave()) MudDialog.Close(StrategyConfig);
        }

        private async Task<bool> TrySave()
        {
            // For example, "Alpha-1" or "A:B" is rejected here and nothing is saved.
            if(StrategyConfig.Name.Contains(":") || StrategyConfig.Name.Contains("-"))
            {
                _snack.Add("Invalid Symbol in Name", Severity.Error);
            }
            else
            {
                StrategyConfig.TimeTemplateName = TimeTemplate?.Name;
                UIHelper.Serialize(StrategyConfig);
                var saveResp = await _strategy.AddUpdateStrategy(StrategyConfig);
                if (saveResp.Success)
                {
                    // The id and node come from the save response so that registration refers to
                    // the stored record.
                    StrategyConfig.Id = saveResp.Data.Id;
                    StrategyConfig.Node = saveResp.Data.Node;
                    var regResp = await _strategy.RegisterStrategy(StrategyConfig);
                    // Succeeds only when both the save and the registration succeed.
                    // Otherwise the dialog stays open with no message.
                    if (regResp.Success)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Unregisters before deleting; the dialog remains open afterwards.
        /// </summary>
        async void DeleteAction()
        {
            await _strategy.UnregisterStrategy(StrategyConfig.Id);
            await _strategy.DeleteStrategy(StrategyConfig.Id);
        }
        void CloseAction() => MudDialog.Cancel();

        /// <summary>
        /// Copies the chosen leg's account number onto every leg, the chosen leg included.
        /// </summary>
        void SyncAction(LegConfig config)
        {
            foreach(var item in StrategyConfig.Legs)
            {
                item.AccountNumber = config.AccountNumber;
            }
        }
        void DeleteAction(LegConfig config)
        {
            StrategyConfig.Legs.Remove(config);
        }
        /// <summary>
        /// Groups search results into a map keyed by SourceName, for example two results from one
        /// source become one entry with a two-item array. A failed search yields an empty map.
        /// </summary>
        public async Task<Dictionary<string, InstrumentConfig[]>> OnFiltering(string data)
        {
            Dictionary<string, InstrumentConfig[]> all = [];
            var res = await _instrument.SearchInstrument(data);
            if (res.Success)
            {
                var d = res.Data;
                foreach (var gd in d.GroupBy(x => x.SourceName))
                {
                    all.Add(gd.Key, gd.ToArray());
                }
            }
            return all;
        }

        async void SelectedItem(InstrumentConfig ins)
        {   //check if already exists
            // A leg with the same Identifier is already present, so nothing is added.
            if(StrategyConfig.Legs.Any(x=>x.Identifier==ins.Identifier)) return;
            LegConfig config = new LegConfig(ins);
            var account = Accounts.Where(x => x.SourceName == config.SourceName).FirstOrDefault(x => x.IsDefault);
            account ??= Accounts.Where(x => x.SourceName == config.SourceName).FirstOrDefault();
            if (account != null) config.AccountNumber = account.AccountNumber;    
            config.Multiplier = config.Ratio = 1;
            StrategyConfig.Legs.Add(config);
            StrategyConfig.Legs.Sort((x, y) => { return x.Symbol.CompareTo(y.Symbol); });

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Needs an existing Id, so a strategy that was never saved is refused. It saves and
        /// registers first, closes this dialog without a result, then opens the basket editor with
        /// the strategy's GroupName as its CurrentGroup.
        /// </summary>
        async void OpenBasket()
        {
            if(string.IsNullOrEmpty(StrategyConfig.Id))
            {
                _snack.Add("Invalid Strategy",Severity.Error);
                return;
            }
            if (!await TrySave()) return;
            MudDialog.Close();
            var options = new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true };
            var parameters = new DialogParameters();
            parameters[nameof(EditBasketConfig.CurrentGroup)] = StrategyConfig.GroupName;
         
            await _dialog.ShowAsync<EditBasketConfig>("Basket Group", parameters, options);
        }

        private string GetSymbol(InstrumentConfig data)
        {
            if (data == null) return string.Empty;
            // For example, symbol "ABC" from source "X" reads "ABC (X)"; null gives an empty
            // string.
            return $"{data.Symbol} ({data.SourceName})";
        }
        private async Task<IEnumerable<InstrumentConfig>> GetInstrumentsAsync(string search, StrategyParameter parameter)
        {
            // 1. Handle Empty/Short Search
            if (string.IsNullOrWhiteSpace(search) || search.Length < 2)
            {
                // A blank or one-character search waits 100 ms and returns nothing, so no search
                // is issued until at least two characters are typed.
                await Task.Delay(100);
                return [];
            }
            var resp = await _instrument.SearchInstrument(search);
            return resp.Success ? resp.Data : [];
        }
        private InstrumentConfig GetConfig(string identifier)
        {
            // Lookup runs only against the configs loaded at first render; blank or unknown
            // identifiers give null.
            if (string.IsNullOrWhiteSpace(identifier)) return null;
            return AllConfigs.FirstOrDefault(x => x.Identifier == identifier);
        }
        private void ParameterChanged(InstrumentConfig config, StrategyParameter parameter)
        {
            // Only the identifier is stored on the parameter; GetConfig can turn it back into a
            // config.
            parameter.StringData = config.Identifier;
        }
    }
}
