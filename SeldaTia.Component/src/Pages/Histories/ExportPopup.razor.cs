/*
 * Builds a MudBlazor export dialog by hand with RenderTreeBuilder. In it the user gathers
 * instrument configurations into a table, picks a start date and an export kind, and requests
 * history exports. After the first render it loads favourite groups and source groups from the
 * instrument engine. Choosing a group replaces the table with the configs whose identifiers appear
 * in that group's comma-separated Symbols, while the search box adds single configs. Export groups
 * the table by the node id the factory derives from each source name, sends one history request
 * per node, and asks the platform to download each returned path from that node's client base
 * address. The isBusy flag shows a progress bar and disables the Export button while loading or
 * exporting.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.Histories;

/// <summary>
/// The whole tree is built in code rather than markup, so each builder method and each nested
/// RenderFragment lambda starts its own sequence numbers at zero.
/// </summary>
public class ExportPopup : ComponentBase
{
    [Inject] private NodeFactory _facotry { get; set; }
    [Inject] private IPlatformService _platform { get; set; }
    [Inject] private IHistoryEngine _history { get; set; }
    [Inject] private IInstrumentEngine _instrument { get; set; }
    [Inject] private ISnackbar _snack { get; set; }
    /// <summary>
    /// Rows of the table and the exact set that Export sends; SelectedItem appends to it without
    /// repeating an identifier, SetGroup clears and refills it, and DeleteItem removes from it.
    /// </summary>
    private List<InstrumentConfig> configs = [];
    /// <summary>
    /// Starts true so the progress bar shows and Export stays disabled until OnAfterRender has
    /// loaded both group lists.
    /// </summary>
    private bool isBusy = true;
    /// <summary>
    /// Defaults to midnight UTC of the current day; the date picker writes its value back here,
    /// including null.
    /// </summary>
    private DateTime? StartTime = DateTime.UtcNow.Date;
    /// <summary>
    /// These display texts double as the export kind, because the selected string is sent unchanged
    /// as the request Name.
    /// </summary>
    private static string[] ExportOptions = ["Export Price", "Export Trade", "Export Price Bucket", "Export Trade Bucket", "Export Price Matrix", "Export Trade Matrix"];
    private string SelectedExport { get; set; } = ExportOptions[0];
    private List<InstrumentGroup> Groups = new List<InstrumentGroup>();
    private List<SourceInstrumentGroup> SourceGroups = new List<SourceInstrumentGroup>();
    /// <summary>
    /// Value shown by the group select; a chosen source group is stored here as a copied plain
    /// InstrumentGroup with a null Id.
    /// </summary>
    private InstrumentGroup CurrentGroup;

    /// <summary>
    /// The three fragments are method groups, so every re-render runs them again and reads the
    /// current fields.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "Class", "border border-secondary");
        builder.AddAttribute(2, "ActionsClass", "float-end w-50");
        builder.AddAttribute(3, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddAttribute(4, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(5, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddAttribute(1, "Typo", Typo.h4);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Export")));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTable<InstrumentConfig>>(0);
        builder.AddAttribute(1, "Items", configs);
        builder.AddAttribute(2, "Height", "400px");
        builder.AddAttribute(3, "FixedHeader", true);
        builder.AddAttribute(4, "Dense", true);
        builder.AddAttribute(5, "CustomHeader", true);
        builder.AddAttribute(6, "HeaderContent", (RenderFragment)RenderTableHeader);
        // RowTemplate maps a row item to a fragment; the nested lambdas hand each config to
        // RenderRow together with the row builder.
        builder.AddAttribute(7, "RowTemplate", (RenderFragment<InstrumentConfig>)(context => row => RenderRow(row, context)));
        builder.CloseComponent();
        // The progress bar is added under the table only while busy, so it appears during loading
        // and exporting.
        if (isBusy)
        {
            builder.OpenComponent<MudProgressLinear>(8);
            builder.AddAttribute(9, "Indeterminate", true);
            builder.AddAttribute(10, "Buffer", true);
            builder.AddAttribute(11, "Color", Color.Secondary);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Two header rows: filters first, then column titles. The filter cells span 1 + 2 + 2 = 5
    /// columns, matching the five title cells.
    /// </summary>
    private void RenderTableHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTHeadRow>(0);
        builder.AddAttribute(1, "Class", "header-centered");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderFilterRow);
        builder.CloseComponent();
        builder.OpenComponent<MudTHeadRow>(3);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderTitleRow);
        builder.CloseComponent();
    }

    private void RenderFilterRow(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTh>(0);
        builder.AddAttribute(1, "colspan", "1");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderGroupSelect);
        builder.CloseComponent();
        builder.OpenComponent<MudTh>(3);
        builder.AddAttribute(4, "colspan", "2");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderSearch);
        builder.CloseComponent();
        builder.OpenComponent<MudTh>(6);
        builder.AddAttribute(7, "colspan", "2");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderStartDate);
        builder.CloseComponent();
    }

    private void RenderGroupSelect(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<InstrumentGroup>>(0);
        builder.AddAttribute(1, "Value", CurrentGroup);
        builder.AddAttribute(2, "Clearable", true);
        builder.AddAttribute(3, "Class", "rounded-lg");
        builder.AddAttribute(4, "Dense", true);
        builder.AddAttribute(5, "Margin", Margin.Dense);
        builder.AddAttribute(6, "Variant", Variant.Outlined);
        builder.AddAttribute(7, "MultiSelection", false);
        // Only SelectedValuesChanged is wired, so the displayed value changes through SetGroup
        // updating CurrentGroup. With single selection the first value is passed, or null when the
        // select is cleared.
        builder.AddAttribute(8, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<InstrumentGroup>>(this, (IEnumerable<InstrumentGroup> x) => SetGroup(x.FirstOrDefault())));
        builder.AddAttribute(9, "ToStringFunc", new Func<InstrumentGroup, string>(x => x?.Name));
        builder.AddAttribute(10, "Label", "Group");
        builder.AddAttribute(11, "AnchorOrigin", Origin.BottomCenter);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)RenderGroupItems);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a flat list: a disabled Favourite caption, the favourite groups, a disabled divider,
    /// then for each Country a disabled caption followed by that country's source groups. The
    /// disabled entries all carry a null value so they cannot be picked.
    /// </summary>
    private void RenderGroupItems(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelectItem<InstrumentGroup>>(0);
        builder.AddAttribute(1, "Value", (InstrumentGroup)null);
        builder.AddAttribute(2, "Disabled", true);
        builder.AddAttribute(3, "ChildContent", GroupCaption("Favourite"));
        builder.CloseComponent();
        foreach (var group in Groups)
        {
            builder.OpenComponent<MudSelectItem<InstrumentGroup>>(4);
            builder.AddAttribute(5, "Class", "ms-2");
            builder.AddAttribute(6, "Value", group);
            builder.CloseComponent();
        }
        builder.OpenComponent<MudSelectItem<InstrumentGroup>>(7);
        builder.AddAttribute(8, "Value", (InstrumentGroup)null);
        builder.AddAttribute(9, "Disabled", true);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudDivider>(0);
            b.CloseComponent();
        }));
        builder.CloseComponent();
        // GroupBy keeps countries in first-seen order and keeps each group's position within its
        // country.
        foreach (var country in SourceGroups.GroupBy(x => x.Country))
        {
            builder.OpenComponent<MudSelectItem<InstrumentGroup>>(11);
            builder.AddAttribute(12, "Value", (InstrumentGroup)null);
            builder.AddAttribute(13, "Disabled", true);
            builder.AddAttribute(14, "ChildContent", GroupCaption(country.Key));
            builder.CloseComponent();
            foreach (var group in country)
            {
                builder.OpenComponent<MudSelectItem<InstrumentGroup>>(15);
                builder.AddAttribute(16, "Class", "ms-2");
                // Cast to the base type so the item fits MudSelect<InstrumentGroup>; SetGroup
                // recognises it again by its runtime type.
                builder.AddAttribute(17, "Value", (InstrumentGroup)group);
                builder.CloseComponent();
            }
        }
    }

    /// <summary>
    /// Returns a fragment that closes over the text; it is used as the content of the disabled
    /// caption items.
    /// </summary>
    private static RenderFragment GroupCaption(string text) => builder =>
    {
        builder.OpenComponent<MudText>(0);
        builder.AddAttribute(1, "Color", Color.Tertiary);
        builder.AddAttribute(2, "Class", "fs-7");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
    };

    /// <summary>
    /// The chosen config goes to SelectedItem, and the box shows its SymbolSourceMarket text;
    /// suggestions come from SearchConfigs.
    /// </summary>
    private void RenderSearch(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAutocomplete<InstrumentConfig>>(0);
        builder.AddAttribute(1, "Label", "Search");
        builder.AddAttribute(2, "Dense", true);
        builder.AddAttribute(3, "Margin", Margin.Dense);
        builder.AddAttribute(4, "Variant", Variant.Outlined);
        builder.AddAttribute(5, "ToStringFunc", new Func<InstrumentConfig, string>(x => x?.SymbolSourceMarket));
        builder.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<InstrumentConfig>(this, SelectedItem));
        builder.AddAttribute(7, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<InstrumentConfig>>>(SearchConfigs));
        builder.AddAttribute(8, "ResetValueOnEmptyText", true);
        builder.AddAttribute(9, "CoerceText", true);
        builder.AddAttribute(10, "AdornmentIcon", Icons.Material.Filled.Search);
        builder.AddAttribute(11, "AdornmentColor", Color.Primary);
        builder.CloseComponent();
    }

    private void RenderStartDate(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDatePicker>(0);
        builder.AddAttribute(1, "Label", "Start Time");
        builder.AddAttribute(2, "Margin", Margin.Dense);
        builder.AddAttribute(3, "AdornmentIcon", Icons.Material.Filled.People);
        builder.AddAttribute(4, "Variant", Variant.Outlined);
        builder.AddAttribute(5, "Date", StartTime);
        // Two-way binding by hand: the picker shows StartTime and writes each change back to it.
        builder.AddAttribute(6, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, (DateTime? value) => StartTime = value));
        builder.CloseComponent();
    }

    private void RenderTitleRow(RenderTreeBuilder builder)
    {
        // Five titles, one for each cell that RenderRow writes, in the same order.
        foreach (var title in new[] { "Symbol", "Identifier", "Source", "Market", "Delete" })
        {
            builder.OpenComponent<MudTh>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(0, title)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Four text cells and a delete button; the button's lambda captures this row's config so
    /// DeleteItem removes that exact object.
    /// </summary>
    private void RenderRow(RenderTreeBuilder builder, InstrumentConfig context)
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddAttribute(1, "DataLabel", "Symbol");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, context.Symbol)));
        builder.CloseComponent();
        builder.OpenComponent<MudTd>(3);
        builder.AddAttribute(4, "DataLabel", "Identifier");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(b => b.AddContent(0, context.Identifier)));
        builder.CloseComponent();
        builder.OpenComponent<MudTd>(6);
        builder.AddAttribute(7, "DataLabel", "Source");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(b => b.AddContent(0, context.SourceName)));
        builder.CloseComponent();
        builder.OpenComponent<MudTd>(9);
        builder.AddAttribute(10, "DataLabel", "Market");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(b => b.AddContent(0, context.Market)));
        builder.CloseComponent();
        builder.OpenComponent<MudTd>(12);
        builder.AddAttribute(13, "DataLabel", "Delete");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudIconButton>(0);
            b.AddAttribute(1, "Icon", Icons.Material.Filled.Delete);
            b.AddAttribute(2, "Color", Color.Error);
            b.AddAttribute(3, "Class", "p-0");
            b.AddAttribute(4, "Size", Size.Small);
            b.AddAttribute(5, "Variant", Variant.Text);
            b.AddAttribute(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteItem(context)));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Export kind select and Export button; the button is disabled while isBusy so a second export
    /// cannot start during loading or exporting.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<string>>(0);
        builder.AddAttribute(1, "FullWidth", false);
        builder.AddAttribute(2, "Dense", true);
        builder.AddAttribute(3, "Margin", Margin.Dense);
        builder.AddAttribute(4, "Variant", Variant.Outlined);
        builder.AddAttribute(5, "Style", "width:250px");
        builder.AddAttribute(6, "Value", SelectedExport);
        builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => SelectedExport = value));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(b =>
        {
            foreach (var option in ExportOptions)
            {
                b.OpenComponent<MudSelectItem<string>>(0);
                b.AddAttribute(1, "Value", option);
                b.AddAttribute(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, option)));
                b.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.OpenComponent<MudButton>(9);
        builder.AddAttribute(10, "Variant", Variant.Outlined);
        builder.AddAttribute(11, "Color", Color.Primary);
        builder.AddAttribute(12, "Disabled", isBusy);
        builder.AddAttribute(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAction));
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Export")));
        builder.CloseComponent();
    }

    /// <summary>
    /// on initialized, pushes the dialog options to show it how we want it
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        var opts = new DialogOptions
        {
            MaxWidth = MaxWidth.Large,
            FullWidth = true
        };
        // Not awaited, because OnInitialized is synchronous; DialogInstance is a cascading
        // parameter and is already set at this point.
        DialogInstance.SetOptionsAsync(opts);
    }

    /// <summary>
    /// Loading waits for the first render so the dialog appears at once with its progress bar.
    /// Being async void, this method is not awaited by the framework, so a re-render is requested
    /// explicitly once both loads have finished.
    /// </summary>
    protected async override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        if (firstRender == true)
        {
            var res = await _instrument.GetInstrumentGroups();
            // A failed result leaves that list empty and shows nothing to the user; the other load
            // still runs.
            if (res.Success == true)
                Groups.AddRange(res.Data);
            var res2 = await _instrument.GetNordnetInstrumentGroup();
            if (res2.Success == true)
                SourceGroups.AddRange(res2.Data);
            isBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Searches only for text longer than two characters, so "ABC" matches but "AB" returns
    /// nothing. Each qualifying call fetches all configs and keeps those whose Symbol starts with
    /// the text, ignoring case; a failed fetch yields no matches.
    /// </summary>
    private async Task<IEnumerable<InstrumentConfig>> SearchConfigs(string value, CancellationToken ct)
    {
        await Task.Delay(10);
        if (value != null && value.Length > 2)
        {
            var res = await _instrument.GetInstrumentConfigs();
            return (res.Success == true ? res.Data : []).Where(x =>
                x.Symbol.StartsWith(value, StringComparison.InvariantCultureIgnoreCase)).ToArray();
        }
        return [];
    }


    /// <summary>
    /// Ignores null, which a cleared autocomplete passes, and any config whose Identifier is
    /// already in the table, so each identifier appears once.
    /// </summary>
    private void SelectedItem(InstrumentConfig ins)
    {
        if (ins != null && configs.Any(x => x.Identifier == ins.Identifier) == false)
            configs.Add(ins);
    }

    /// <summary>
    /// List.Remove drops the first entry equal to the given config and does nothing if there is
    /// none.
    /// </summary>
    private void DeleteItem(InstrumentConfig config)
    {
        configs.Remove(config);
    }

    /// <summary>
    /// Replaces the table with the configs of the chosen group. Symbols holds comma-separated
    /// identifiers, sorted before lookup. For example, "B,A,Z" becomes A, B, Z, and Z is skipped if
    /// no config has that identifier.
    /// </summary>
    private async void SetGroup(InstrumentGroup group)
    {
        isBusy = true;
        // Cleared before any await, so a cleared select (null group) leaves an empty table once
        // busy ends.
        configs.Clear();
        if (group is SourceInstrumentGroup srcgroup)
        {
            CurrentGroup = new InstrumentGroup
            {
                Id = null,
                Name = srcgroup.Name,
                Symbols = srcgroup.Symbols
            };
            // A source group without symbols is expanded first; if the response carries no data,
            // the unexpanded group is kept, and its empty Symbols yields no rows.
            if (String.IsNullOrEmpty(srcgroup.Symbols) == true)
            {
                var reponse = await _instrument.ExpandInstrumentGroup(srcgroup);
                srcgroup = reponse.Data ?? srcgroup;
                CurrentGroup.Symbols = srcgroup.Symbols;
            }
        }
        else
            CurrentGroup = group;

        // Null when the select was cleared, or when a favourite group has no Symbols; either case
        // ends with an empty table.
        if (CurrentGroup?.Symbols != null)
        {
            var res2 = await _instrument.GetInstrumentConfigs();
            var configarray = res2.Success == true ? res2.Data : [];
            foreach (var item in CurrentGroup.Symbols.Split(",").OrderBy(x => x))
            {
                var cfg = configarray.FirstOrDefault(x => x.Identifier == item);
                if (cfg != null)
                    configs.Add(cfg);
            }
        }
        isBusy = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Sends one request per node and starts a download for each success; failed nodes are skipped
    /// without a message, and busy ends only after every node has been tried.
    /// </summary>
    private async void ExportAction()
    {
        isBusy = true;

        // The factory maps each config's SourceName to a node id, so configs served by the same
        // node travel in one request.
        var configsByNode = configs.GroupBy(x => _facotry.GetNodeIdViaSourceName(x.SourceName));
        foreach (var group in configsByNode)
        {
            // End is taken when each request is built; Start reads StartTime's value, so a start
            // date must be set before exporting.
            var req = new HistoryRequest
            {
                Configs = group.ToArray(),
                Start = StartTime!.Value,
                End = DateTime.UtcNow,
                Name = SelectedExport,
                Node = group.Key,
            };
            var client = _facotry.GetClient(group.Key);
            // The trailing slash is trimmed so that base "x/" and returned path "/f" join as "x/f"
            // with a single slash.
            var baseAddress = client.BaseAddress.TrimEnd('/');
            var reponse = await _history.CreateExportAction(req);
            if (reponse.Success == true)
            {
                var filepath = reponse.Data;
                var url = baseAddress + filepath;
                // The JavaScript function is named by string and receives the full URL; it runs
                // once for each node whose export succeeded.
                _platform.InvokeJSVoid("triggerFileDownload", url);
            }

        }
        isBusy = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog; OnInitialized uses it to widen the dialog.
    /// </summary>
    [CascadingParameter]
    public IMudDialogInstance DialogInstance { get; set; }
}
