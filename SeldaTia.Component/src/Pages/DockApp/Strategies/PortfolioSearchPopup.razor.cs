/*
 * Builds, in code rather than markup, a MudBlazor dialog for assembling a portfolio strategy: the
 * user names it, picks member strategies, chooses a portfolio strategy type and fills in that
 * type's instrument, node and template parameters. After the first render it loads the default
 * configs (keeping only portfolio types), the strategy list and the instrument list. With no
 * StrategyId, a search box lets the user load an existing portfolio; otherwise the config for
 * StrategyId is fetched and selected. The render methods read the selection from shared fields
 * that the event handlers change, and Save writes the member ids into the "StrategyIds" parameter
 * and closes the dialog with that config as its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Lanrafen.Model.Configs;

using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.StrategyEdits;
using SeldaTia.Component.Pages.Shared;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Strategies
{
    public class PortfolioSearchPopup : ComponentBase
    {
        /// <summary>
        /// SVG path markup passed to MudBlazor as icon strings: EditIcon adorns the portfolio name
        /// field and DeleteIcon sits on each member row.
        /// </summary>
        private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
        private const string DeleteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";

        [Inject]
        private IInstrumentEngine _instrment { get; set; }
        [Inject]
        private IStrategyEngine _strategy { get; set; }
        [Inject]
        private UserStateProvider _provider { get; set; }
        /// <summary>
        /// The dialog instance cascaded by MudBlazor; Save closes it and hands back the edited
        /// StrategyConfig as the dialog result.
        /// </summary>
        [CascadingParameter] 
        private MudBlazor.IMudDialogInstance MudDialog { get; set; }
        /// <summary>
        /// When set, the dialog edits that portfolio: the portfolio search box is hidden, its
        /// config is loaded after the first render, and Save keeps this id on the result.
        /// </summary>
        [Parameter]
        public string StrategyId { get; set; }
        /// <summary>
        /// Bound to the name text field; it is overwritten when a portfolio is loaded, defaults to
        /// the first member's name plus " Portfolio", and is copied onto the config by Save.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Strategies from ListStrategy. Both search filters query it, and OnPortfolioSelect
        /// resolves StrategyIds entries against it; it stays empty until the first-render load
        /// finishes.
        /// </summary>
        private StrategyData[] All = Array.Empty<StrategyData>();
        private InstrumentConfig[] AllInstruments = Array.Empty<InstrumentConfig>();
        /// <summary>
        /// Chosen member strategies in display order; Save keeps this order in the joined id
        /// string.
        /// </summary>
        private List<StrategyData> selectedConfigs = new List<StrategyData>();
        /// <summary>
        /// Options of the type select: the IsPortfolio templates, with a loaded portfolio config
        /// swapped in for its matching template.
        /// </summary>
        private List<StrategyConfig> portfolioConfigs = new List<StrategyConfig>();
        /// <summary>
        /// The config being edited. The instrument pickers, node select and template selector
        /// change it in place, so Save only has to set Id, Name and StrategyIds.
        /// </summary>
        private StrategyConfig selectedPortfolioConfig;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The three dialog slots are filled by delegates, so each slot re-reads the current
            // fields every time the dialog renders.
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "ActionsClass", "justify-center");
            builder.AddComponentParameter(2, "Class", "border border-secondary rounded-xl");
            builder.AddAttribute(3, "TitleContent", (RenderFragment)RenderTitle);
            builder.AddAttribute(4, "DialogContent", (RenderFragment)RenderDialogContent);
            builder.AddAttribute(5, "DialogActions", (RenderFragment)RenderActions);
            builder.CloseComponent();
        }

        private void RenderTitle(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.h6);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Portfolio Manager")));
            builder.CloseComponent();
        }

        private void RenderDialogContent(RenderTreeBuilder builder)
        {
            // The portfolio search box exists only when creating. Its fixed sequence number 0
            // keeps the grid at 1, so the diff stays stable whether or not the box is rendered.
            if (string.IsNullOrEmpty(StrategyId))
            {
                builder.AddContent(0, StrategySearchBox(OnPortfolioFiltering, OnStrategyContainerSelect));
            }

            builder.OpenComponent<MudGrid>(1);
            builder.AddComponentParameter(2, "Spacing", 3);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(0);
                grid.AddComponentParameter(1, "xs", 6);
                grid.AddAttribute(2, "ChildContent", (RenderFragment)RenderSelection);
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(3);
                grid.AddComponentParameter(4, "xs", 6);
                grid.AddComponentParameter(5, "Style", "width:550px");
                grid.AddAttribute(6, "ChildContent", (RenderFragment)RenderPortfolioSettings);
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds one reusable search box and is called with two filter/select pairs: portfolios
        /// for loading and plain strategies for adding members. Clicking a result row calls
        /// onSelect with that row's StrategyData.
        /// </summary>
        private RenderFragment StrategySearchBox(Func<string, Task<Dictionary<string, StrategyData[]>>> searchFunc, Action<StrategyData> onSelect) => builder =>
        {
            builder.OpenComponent<SearchBox<StrategyData>>(0);
            builder.AddComponentParameter(1, "Variant", Variant.Outlined);
            builder.AddComponentParameter(2, "CloseOnFirstAdd", true);
            builder.AddComponentParameter(3, "Class", "my-3 w-100");
            builder.AddComponentParameter(4, "SearchFunc", searchFunc);
            builder.AddAttribute(5, "ChildContent", (RenderFragment<StrategyData>)(context => paper =>
            {
                paper.OpenComponent<MudPaper>(0);
                paper.AddComponentParameter(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => onSelect(context)));
                paper.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenComponent<MudText>(0);
                    text.AddAttribute(1, "ChildContent", (RenderFragment)(content => content.AddContent(0, context.Name)));
                    text.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
        };

        /// <summary>
        /// Left column: the name field, the member search box and a scrollable list of the members
        /// chosen so far.
        /// </summary>
        private void RenderSelection(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudTextField<string>>(0);
            builder.AddComponentParameter(1, "Variant", Variant.Outlined);
            builder.AddComponentParameter(2, "Margin", Margin.Dense);
            builder.AddComponentParameter(3, "Adornment", Adornment.End);
            builder.AddComponentParameter(4, "AdornmentIcon", EditIcon);
            builder.AddComponentParameter(5, "AdornmentColor", Color.Default);
            builder.AddComponentParameter(6, "IconSize", Size.Medium);
            builder.AddComponentParameter(7, "Label", "Portfolio Name");
            builder.AddComponentParameter(8, "Value", Name);
            // Assigning Name is enough, because an EventCallback created with this component as
            // receiver re-renders it after the handler runs.
            builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { Name = value; }));
            builder.CloseComponent();

            builder.AddContent(10, StrategySearchBox(OnFiltering, SelectedItem));

            builder.OpenComponent<MudPaper>(11);
            builder.AddComponentParameter(12, "Height", "400px");
            builder.AddComponentParameter(13, "Class", "overflow-auto p-2");
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudList<StrategyData>>(0);
                paper.AddComponentParameter(1, "Dense", true);
                paper.AddAttribute(2, "ChildContent", (RenderFragment)RenderSelectedConfigs);
                paper.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// One row per member, holding its name and a delete button. Because the lambdas capture
        /// the foreach variable, each button removes its own item.
        /// </summary>
        private void RenderSelectedConfigs(RenderTreeBuilder builder)
        {
            foreach (var item in selectedConfigs)
            {
                builder.OpenComponent<MudListItem<StrategyData>>(0);
                builder.AddComponentParameter(1, "Class", "d-flex justify-content-between align-center");
                builder.AddAttribute(2, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenElement(0, "span");
                    row.AddContent(1, item.Name);
                    row.CloseElement();

                    row.OpenComponent<MudIconButton>(2);
                    row.AddComponentParameter(3, "Icon", DeleteIcon);
                    row.AddComponentParameter(4, "Color", Color.Error);
                    row.AddComponentParameter(5, "Size", Size.Small);
                    row.AddComponentParameter(6, "Class", "float-end");
                    // List.Remove takes out the first entry equal to this item; the EventCallback
                    // then re-renders the list.
                    row.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { selectedConfigs.Remove(item); }));
                    row.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Right column: the portfolio type select, then editors that appear only once the selected
        /// config has Parameters.
        /// </summary>
        private void RenderPortfolioSettings(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudSelect<StrategyConfig>>(0);
            builder.AddComponentParameter(1, "Dense", true);
            builder.AddComponentParameter(2, "Variant", Variant.Outlined);
            builder.AddComponentParameter(3, "Margin", Margin.Dense);
            // The null check covers the moment before loading finishes, when no type is selected
            // yet.
            builder.AddComponentParameter(4, "ToStringFunc", new Func<StrategyConfig, string>(x => x?.StrategyTypeName));
            builder.AddComponentParameter(5, "Value", selectedPortfolioConfig);
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<StrategyConfig>(this, (StrategyConfig value) => { selectedPortfolioConfig = value; }));
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(options =>
            {
                foreach (var item in portfolioConfigs)
                {
                    options.OpenComponent<MudSelectItem<StrategyConfig>>(0);
                    options.AddComponentParameter(1, "Value", item);
                    options.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, item.StrategyTypeName)));
                    options.CloseComponent();
                }
            }));
            builder.CloseComponent();

            if (selectedPortfolioConfig?.Parameters != null)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "style", "height:400px; overflow-y:auto");

                // Identifier parameters keep an instrument Identifier in StringData. GetConfig
                // turns it into an InstrumentConfig for display, and ParameterChanged writes the
                // picked instrument's Identifier back.
                foreach (var parameter in selectedPortfolioConfig.Parameters.Where(x => x.IsIdentifier))
                {
                    builder.OpenComponent<MudAutocomplete<InstrumentConfig>>(10);
                    builder.AddComponentParameter(11, "Label", parameter.Name);
                    builder.AddComponentParameter(12, "Dense", true);
                    // Caps the dropdown at ten rows, because GetInstrumentsAsync returns every
                    // prefix match.
                    builder.AddComponentParameter(13, "MaxItems", (int?)10);
                    builder.AddComponentParameter(14, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(15, "Class", "my-3");
                    builder.AddComponentParameter(16, "Margin", Margin.Dense);
                    builder.AddComponentParameter(17, "FullWidth", false);
                    builder.AddComponentParameter(18, "ToStringFunc", new Func<InstrumentConfig, string>(x => x.SymbolMarket));
                    builder.AddComponentParameter(19, "Value", GetConfig(parameter.StringData));
                    // The lambda captures this iteration's parameter, so each autocomplete writes
                    // only to its own parameter.
                    builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<InstrumentConfig>(this, (InstrumentConfig x) => { ParameterChanged(x, parameter); }));
                    builder.AddComponentParameter(21, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<InstrumentConfig>>>(GetInstrumentsAsync));
                    builder.AddAttribute(22, "ItemTemplate", new RenderFragment<InstrumentConfig>(RenderInstrument));
                    builder.AddAttribute(23, "ItemSelectedTemplate", new RenderFragment<InstrumentConfig>(RenderInstrument));
                    builder.CloseComponent();
                }

                builder.OpenComponent<MudSelect<string>>(24);
                builder.AddComponentParameter(25, "Margin", Margin.Dense);
                builder.AddComponentParameter(26, "Variant", Variant.Outlined);
                builder.AddComponentParameter(27, "Label", "Node");
                builder.AddComponentParameter(28, "Value", selectedPortfolioConfig.Node);
                // The node choice goes straight onto the selected config; the options come from
                // the user state provider's Nodes.
                builder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { selectedPortfolioConfig.Node = value; }));
                builder.AddAttribute(30, "ChildContent", (RenderFragment)(options =>
                {
                    foreach (var node in _provider.Nodes)
                    {
                        options.OpenComponent<MudSelectItem<string>>(0);
                        options.AddComponentParameter(1, "Value", node);
                        options.CloseComponent();
                    }
                }));
                builder.CloseComponent();

                // Receives the same Parameters list, so any edits it makes land on the config that
                // Save returns.
                builder.OpenComponent<StrategyTemplateSelector>(31);
                builder.AddComponentParameter(32, "Parameters", selectedPortfolioConfig.Parameters);
                builder.CloseComponent();

                builder.CloseElement();
            }
        }

        /// <summary>
        /// Row template used both for dropdown items and for the selected value: a 15×15 country
        /// flag followed by the symbol.
        /// </summary>
        private RenderFragment RenderInstrument(InstrumentConfig instrument) => builder =>
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddComponentParameter(1, "Spacing", 1);
            builder.AddComponentParameter(2, "Row", true);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudImage>(0);
                stack.AddComponentParameter(1, "Class", "my-auto");
                stack.AddComponentParameter(2, "Height", (int?)15);
                stack.AddComponentParameter(3, "Width", (int?)15);
                stack.AddComponentParameter(4, "Src", UIHelper.GetFlag(instrument.CountryFlag));
                stack.CloseComponent();

                stack.OpenComponent<MudText>(5);
                stack.AddComponentParameter(6, "Class", "my-auto");
                stack.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, instrument.Symbol)));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
        };

        private void RenderActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "Variant", Variant.Filled);
            builder.AddComponentParameter(2, "Color", Color.Primary);
            // Save is the only way to close with a result. If its conditions fail, the click does
            // nothing and the dialog stays open.
            builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Save")));
            builder.CloseComponent();
        }

        /// <summary>
        /// Loading waits until the first render, so the dialog first paints with empty lists and no
        /// type selected. The three service calls run one after another.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                var allConfigs = await _strategy.GetDefaultConfigs();
                var curStrategy = await _strategy.ListStrategy();
                var instruments = await _instrment.GetInstrumentConfigs();


                // If a load fails it falls back to an empty array (for All, it stays empty), so
                // the searches simply find nothing.
                AllInstruments = instruments.Success ? instruments.Data : Array.Empty<InstrumentConfig>();
                if (curStrategy.Success) { All = curStrategy.Data; }
                
                if (allConfigs.Success)
                {
                    portfolioConfigs.AddRange(allConfigs.Data.Where(x => x.IsPortfolio));
                }

                if (string.IsNullOrWhiteSpace(StrategyId))
                {
                    // On create, the preferred type is "SimplePortfolioManager", then the first
                    // portfolio template. If there are no templates, the selection stays null and
                    // Save does nothing.
                    selectedPortfolioConfig = portfolioConfigs.FirstOrDefault(x => x.StrategyTypeName == "SimplePortfolioManager");
                    if (selectedPortfolioConfig == null)
                    {
                        selectedPortfolioConfig = portfolioConfigs.FirstOrDefault();
                    }
                    // OnAfterRender does not re-render on its own, so the state change must be
                    // pushed here to show the loaded data.
                    await InvokeAsync(StateHasChanged);
                }
                else
                {
                    // On edit, the stored config takes the place of the template with the same
                    // StrategyTypeName, so the select's options hold the loaded instance that
                    // becomes its Value. If the fetch fails, nothing is selected.
                    var container = await _strategy.GetConfig(StrategyId);
                    if (container.Success)
                    {
                        var existingConfig = portfolioConfigs.FirstOrDefault(x => x.StrategyTypeName == container.Data.StrategyTypeName);
                        selectedPortfolioConfig = container.Data;

                        portfolioConfigs.Remove(existingConfig);
                        portfolioConfigs.Add(selectedPortfolioConfig);

                        // This fills Name and the member list from the loaded config's StrategyIds
                        // and triggers the re-render.
                        OnPortfolioSelect(selectedPortfolioConfig);

                    }
                }

            }
        }

        /// <summary>
        /// Handler for the portfolio search box. A result row carries only StrategyData, so the
        /// full config is fetched by Id; a failed fetch is silently ignored.
        /// </summary>
        private async void OnStrategyContainerSelect(StrategyData container)
        {
            var reponse = await _strategy.GetConfig(container.Id);
            if (reponse.Success)
            {
                OnPortfolioSelect(reponse.Data);
            }
        }

        /// <summary>
        /// Makes the given config current: it replaces the first option with the same FullClassName
        /// in place, keeping its position, or appends it; then it copies the name and rebuilds the
        /// member list.
        /// </summary>
        private async void OnPortfolioSelect(StrategyConfig config)
        {
            if (config == null) { return; }
            var exitingConfig = portfolioConfigs.FirstOrDefault(x => x.FullClassName == config.FullClassName);
            var index = portfolioConfigs.IndexOf(exitingConfig);

            // If no template shares the FullClassName, IndexOf returns -1 and the config is
            // appended instead of replacing an entry.
            if (index >= 0)
            {
                portfolioConfigs.RemoveAt(index);
                portfolioConfigs.Insert(index, config);
            }
            else
            {
                portfolioConfigs.Add(config);
            }
            selectedPortfolioConfig = config;
            Name = config.Name;

            // Example: StringData "s1,s2,s9", where only s1 and s2 exist in All, gives two
            // members; an empty or missing parameter gives none.
            var strategyIdsParam = config.Parameters.FirstOrDefault(x => x.Key == "StrategyIds");
            var strategyids = string.IsNullOrWhiteSpace(strategyIdsParam?.StringData) ? Array.Empty<string>() : strategyIdsParam.StringData.Split(',');

            selectedConfigs.Clear();
            foreach (var id in strategyids)
            {
                var cont = All.FirstOrDefault(x => x.Id == id);
                if (cont != null)
                {
                    // selectedConfigs is cleared first, so selecting a second portfolio from
                    // the search box replaces the members already listed.
                    selectedConfigs.Add(cont);
                }
            }

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Member search: matches a case-insensitive name prefix and leaves out virtual and
        /// portfolio strategies, so they can't be added as members. Results are grouped by
        /// StrategyType, one dictionary key per type; an empty query matches every remaining
        /// strategy.
        /// </summary>
        public async Task<Dictionary<string, StrategyData[]>> OnFiltering(string data)
        {
            await Task.Delay(100);

            // The ToArray before GroupBy only materialises the filtered set; grouping still yields
            // one array per StrategyType.
            return All.Where(x => x.Name.StartsWith(data, StringComparison.InvariantCultureIgnoreCase) && !x.VirtualStrategy && !x.PortfolioStrategy).ToArray()
               .GroupBy(x => x.StrategyType)
               .ToDictionary(x => x.Key, x => x.ToArray());
        }

        /// <summary>
        /// Portfolio search: the same prefix match and grouping, but only over strategies flagged
        /// PortfolioStrategy.
        /// </summary>
        public async Task<Dictionary<string, StrategyData[]>> OnPortfolioFiltering(string data)
        {
            await Task.Delay(100);

            return All.Where(x => x.PortfolioStrategy && x.Name.StartsWith(data, StringComparison.InvariantCultureIgnoreCase))
               .GroupBy(x => x.StrategyType)
               .ToDictionary(x => x.Key, x => x.ToArray());
        }



        private void Save()
        {
            // Needs at least one member and a selected type. With either missing, the click is
            // ignored.
            if (selectedConfigs.Count > 0 && selectedPortfolioConfig != null)
            {
                // Editing keeps StrategyId. On create, the config's own Id is kept, which comes
                // from the loaded portfolio when one was picked in the search box.
                selectedPortfolioConfig.Id = StrategyId ?? selectedPortfolioConfig.Id;
                selectedPortfolioConfig.Name = Name;
                var strategyIdsParam = selectedPortfolioConfig.Parameters?.FirstOrDefault(x => x.Key == "StrategyIds");
                // The selected type must have a "StrategyIds" parameter; otherwise Save stops here
                // and the dialog stays open.
                if (strategyIdsParam == null) { return; }
                // Ids are joined in list order, e.g. members s1 then s2 give "s1,s2", which
                // OnPortfolioSelect later splits back into the same list.
                strategyIdsParam.StringData = string.Join(',', selectedConfigs.Select(x => x.Id));

                MudDialog.Close(selectedPortfolioConfig);
            }
        }

        /// <summary>
        /// Searches shorter than two characters return nothing after a 100 ms pause. Otherwise
        /// every instrument whose Symbol starts with the text, ignoring case, is returned, and the
        /// autocomplete shows at most ten.
        /// </summary>
        private async Task<IEnumerable<InstrumentConfig>> GetInstrumentsAsync(string search, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(search) || search.Length < 2)
            {
                await Task.Delay(100);
                return Array.Empty<InstrumentConfig>();
            }

            return AllInstruments
                .Where(x => x.Symbol.StartsWith(search, StringComparison.InvariantCultureIgnoreCase))
                .ToArray();
        }


        /// <summary>
        /// Adds a member picked in the search box, skipping null and any strategy whose Name is
        /// already listed, since duplicates are checked by name, not Id.
        /// </summary>
        private async void SelectedItem(StrategyData container)
        {
            if (container != null && !selectedConfigs.Any(x => x.Name == container.Name))
            {
                selectedConfigs.Add(container);

                // The default name is set only when the list goes from empty to one item, e.g.
                // "Alpha" gives "Alpha Portfolio". It also fires again after every member has been
                // deleted.
                if (selectedConfigs.Count == 1)
                {
                    Name = container.Name + " Portfolio";
                }

                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Returns null for a blank identifier or one missing from AllInstruments, which leaves the
        /// autocomplete showing no value.
        /// </summary>
        private InstrumentConfig GetConfig(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier)) { return null; }

            return AllInstruments.FirstOrDefault(x => x.Identifier == identifier);
        }

        /// <summary>
        /// Only the instrument's Identifier is stored on the parameter; the picked InstrumentConfig
        /// object itself is not kept.
        /// </summary>
        private void ParameterChanged(InstrumentConfig config, StrategyParameter parameter)
        {
            parameter.StringData = config.Identifier;
        }

    }

}
