/*
 * Renders the admin settings page as a hand-built render tree: a settings card on the left and a
 * filterable instrument table on the right. After the first render it loads the settings and the
 * current Millistream symbols from IAdminEngine, then forces a re-render. The form fields write
 * edits into adminSettings through their change callbacks, and Save sends adminSettings.Settings
 * back to the engine. The Find All, Save and Restart Millistream actions share IsBusy, which
 * disables the buttons and shows the table's loading state while an engine call is pending.
 */
namespace SeldaTia.Component.Pages.Admin;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Pages;

[Layout(typeof(AdminLayout))]
[Route("/admin/settings")]
public class AdminSettings : ComponentBase
{
    /// <summary>
    /// Both icon constants hold inline SVG path markup that goes straight to MudBlazor icon
    /// parameters: this one is the Find All button's StartIcon, and the next is the search field's
    /// adornment.
    /// </summary>
    private const string SearchButtonIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.790 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    private const string SearchFieldIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    [Inject]
    private IAdminEngine _admin { get; set; }

    [Inject]
    private ISnackbar _snack { get; set; }

    /// <summary>
    /// Stays null until the first-render load succeeds. While it is null, the card shows only its
    /// header and Save button, and SaveSettings does nothing.
    /// </summary>
    public AdminSettingsCollection? adminSettings;

    /// <summary>
    /// The table's rows. Empty until loaded, then replaced whole by the first-render load or by
    /// SearchAll. Its Length is the toolbar total, which ignores the search filter.
    /// </summary>
    private InstrumentConfig[] MillistreamConfigs = [];
    /// <summary>
    /// Bound to the toolbar search field; FilterFunc reads it for every row on each table render.
    /// </summary>
    private string searchString = "";

    /// <summary>
    /// Set before the first await and cleared afterwards by SearchAll, SaveSettings and
    /// ResetMillistreamFeed.
    /// </summary>
    private bool IsBusy;

    /// <summary>
    /// Each RenderFragment gets its own builder, so sequence numbers restart at 0 inside every
    /// fragment. Within one builder they must stay fixed and increasing so Blazor's diffing can
    /// match frames across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "w-100 d-flex");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudCard>(0);
            paper.AddComponentParameter(1, "Class", "w-50");
            paper.AddAttribute(2, "ChildContent", (RenderFragment)RenderSettingsCard);
            paper.CloseComponent();

            paper.OpenComponent<MudTable<InstrumentConfig>>(3);
            paper.AddComponentParameter(4, "Height", "70vh");
            paper.AddComponentParameter(5, "Dense", true);
            paper.AddComponentParameter(6, "FixedFooter", true);
            paper.AddComponentParameter(7, "Class", "w-50");
            paper.AddComponentParameter(8, "Striped", true);
            paper.AddComponentParameter(9, "FixedHeader", true);
            paper.AddComponentParameter(10, "Virtualize", true);
            // MudTable calls this delegate for each row on every render, so typing in the search
            // field narrows the rows with no further code.
            paper.AddComponentParameter(11, "Filter", new Func<InstrumentConfig, bool>(FilterFunc));
            paper.AddComponentParameter(12, "Loading", IsBusy);
            paper.AddComponentParameter(13, "Items", (IEnumerable<InstrumentConfig>)MillistreamConfigs);
            paper.AddAttribute(14, "ToolBarContent", (RenderFragment)RenderTableToolBar);
            paper.AddAttribute(15, "HeaderContent", (RenderFragment)RenderTableHeader);
            // RowTemplate is curried: the outer lambda takes the row's InstrumentConfig and
            // returns the fragment that writes its three cells. Their w-25, w-25 and w-50 widths
            // line up with the header cells.
            paper.AddAttribute(16, "RowTemplate", (RenderFragment<InstrumentConfig>)(config => row =>
            {
                AddCell(row, 0, "w-25", config.Identifier);
                AddCell(row, 1, "w-25", config.Symbol);
                AddCell(row, 2, "w-50", config.Name);
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderSettingsCard(RenderTreeBuilder card)
    {
        card.OpenComponent<MudCardHeader>(0);
        card.AddAttribute(1, "CardHeaderContent", (RenderFragment)(header => header.AddContent(0, "Settings")));
        card.CloseComponent();

        card.OpenComponent<MudCardContent>(2);
        card.AddAttribute(3, "ChildContent", (RenderFragment)RenderSettingsFields);
        card.CloseComponent();

        card.OpenComponent<MudCardActions>(4);
        card.AddAttribute(5, "ChildContent", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            actions.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettings));
            actions.AddComponentParameter(2, "Color", Color.Primary);
            actions.AddComponentParameter(3, "Disabled", IsBusy);
            actions.AddComponentParameter(4, "Variant", Variant.Outlined);
            actions.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Save")));
            actions.CloseComponent();
        }));
        card.CloseComponent();
    }

    private void RenderSettingsFields(RenderTreeBuilder fields)
    {
        // With no settings loaded the card body stays empty rather than binding fields to null.
        if (adminSettings == null) return;

        var settings = adminSettings;

        // Each lambda assigns one edited value to settings. Nothing reaches the engine until Save
        // is clicked.
        AddTimePicker(fields, 0, "Nordnet Start", "mb-2", settings.NordnetStart, value => settings.NordnetStart = value);
        AddTimePicker(fields, 1, "Nordnet End", "my-2", settings.NordnetEnd, value => settings.NordnetEnd = value);
        AddDivider(fields, 2);

        fields.OpenComponent<MudCheckBox<bool>>(3);
        fields.AddComponentParameter(4, "Dense", true);
        fields.AddComponentParameter(5, "Class", "my-2");
        fields.AddComponentParameter(6, "Label", "Enable Millistream (Requires Restart)");
        fields.AddComponentParameter(7, "Value", settings.EnableMillistream);
        // The callback has this component as its receiver, so toggling the box re-renders the
        // page. That makes the Url, Port, Username and Password fields enable or disable at once.
        fields.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => settings.EnableMillistream = value));
        fields.CloseComponent();

        AddTextField(fields, 9, "Url", settings.MillistreamUri, value => settings.MillistreamUri = value, disabled: !settings.EnableMillistream);

        fields.OpenComponent<MudNumericField<int>>(10);
        // Keeps the entered port at 1000 or above.
        fields.AddComponentParameter(11, "Min", 1000);
        fields.AddComponentParameter(12, "Class", "my-2");
        fields.AddComponentParameter(13, "Disabled", !settings.EnableMillistream);
        fields.AddComponentParameter(14, "Label", "Port");
        fields.AddComponentParameter(15, "Value", settings.MillistreamPort);
        fields.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<int>(this, value => settings.MillistreamPort = value));
        fields.CloseComponent();

        AddTextField(fields, 17, "Username", settings.MillisteamUsername, value => settings.MillisteamUsername = value, disabled: !settings.EnableMillistream);
        AddTextField(fields, 18, "Password", settings.MillisteamPassword, value => settings.MillisteamPassword = value, disabled: !settings.EnableMillistream);

        fields.OpenComponent<MudButton>(19);
        // Calls the engine restart directly and does not save the edited fields first, so unsaved
        // changes here are not sent by this button.
        fields.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetMillistreamFeed));
        fields.AddComponentParameter(21, "Color", Color.Secondary);
        fields.AddComponentParameter(22, "Class", "ml-auto mr-0 mt-2 mb-3 float-end");
        fields.AddComponentParameter(23, "Size", Size.Small);
        fields.AddComponentParameter(24, "Disabled", IsBusy);
        fields.AddComponentParameter(25, "Variant", Variant.Outlined);
        fields.AddAttribute(26, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Restart Millistream")));
        fields.CloseComponent();

        AddDivider(fields, 27);

        AddTextField(fields, 28, "Chatgpt", settings.ChatGPT4, value => settings.ChatGPT4 = value);
        AddTextField(fields, 29, "Github", settings.Github, value => settings.Github = value, lines: 3);
    }

    private void RenderTableToolBar(RenderTreeBuilder toolBar)
    {
        toolBar.OpenComponent<MudButton>(0);
        toolBar.AddComponentParameter(1, "StartIcon", SearchButtonIcon);
        toolBar.AddComponentParameter(2, "Disabled", IsBusy);
        toolBar.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchAll));
        toolBar.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Find All")));
        toolBar.CloseComponent();

        toolBar.OpenComponent<MudText>(5);
        toolBar.AddComponentParameter(6, "Align", Align.Center);
        toolBar.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(0, "Total : ");
            content.AddContent(1, MillistreamConfigs.Length);
        }));
        toolBar.CloseComponent();

        toolBar.OpenComponent<MudSpacer>(8);
        toolBar.CloseComponent();

        toolBar.OpenComponent<MudTextField<string>>(9);
        toolBar.AddComponentParameter(10, "Placeholder", "Search");
        toolBar.AddComponentParameter(11, "Adornment", Adornment.Start);
        toolBar.AddComponentParameter(12, "AdornmentIcon", SearchFieldIcon);
        toolBar.AddComponentParameter(13, "IconSize", Size.Medium);
        toolBar.AddComponentParameter(14, "Value", searchString);
        toolBar.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, value => searchString = value));
        toolBar.CloseComponent();
    }

    private void RenderTableHeader(RenderTreeBuilder header)
    {
        header.OpenComponent<MudTh>(0);
        header.AddComponentParameter(1, "Class", "w-25");
        header.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudTableSortLabel<InstrumentConfig>>(0);
            cell.AddComponentParameter(1, "SortBy", new Func<InstrumentConfig, object>(x => x.Identifier));
            cell.AddAttribute(2, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Insref")));
            cell.CloseComponent();
        }));
        header.CloseComponent();

        AddHeaderCell(header, 3, "w-25", "Symbol");
        AddHeaderCell(header, 4, "w-50", "Name");
    }

    /// <summary>
    /// OpenRegion gives each helper its own sequence space, so the fixed numbers 0 to 2 inside
    /// never clash with the caller's. The caller only passes one distinct sequence per call, as
    /// RenderTableHeader does with 3 and 4.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string cssClass, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        builder.AddComponentParameter(1, "Class", cssClass);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, title)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Uses the same region pattern for body cells. The value goes through AddContent as an object,
    /// so the cell shows its string form.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string cssClass, object? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "Class", cssClass);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, value)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddDivider(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudDivider>(0);
        builder.AddComponentParameter(1, "Class", "pt-2 pb-5");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The change callback is an EventCallback bound to this component, so after setTime stores the
    /// picked value the page re-renders.
    /// </summary>
    private void AddTimePicker(RenderTreeBuilder builder, int sequence, string label, string cssClass, TimeSpan? time, Action<TimeSpan?> setTime)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTimePicker>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Class", cssClass);
        builder.AddComponentParameter(3, "Time", time);
        builder.AddComponentParameter(4, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, setTime));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void AddTextField(RenderTreeBuilder builder, int sequence, string label, string? value, Action<string> setValue, bool? disabled = null, int? lines = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTextField<string>>(0);
        // Disabled and Lines are emitted only when given, so MudTextField keeps its own defaults
        // otherwise. Skipped sequence numbers are allowed because they only need to increase.
        if (disabled.HasValue) builder.AddComponentParameter(1, "Disabled", disabled.Value);
        builder.AddComponentParameter(2, "Class", "my-2");
        builder.AddComponentParameter(3, "Label", label);
        if (lines.HasValue) builder.AddComponentParameter(4, "Lines", lines.Value);
        builder.AddComponentParameter(5, "Value", value);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Loads only once, settings first and then symbols, one after the other. A failed response
    /// leaves its field as it was (null or empty). OnAfterRender does not render again by itself,
    /// so the closing StateHasChanged is what shows the loaded data.
    /// </summary>
    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        if(firstRender)
        {
            var settingsResponse = await _admin.GetAdminSettings();
            // Wraps the response data in a new AdminSettingsCollection; SaveSettings later sends
            // its Settings property.
            if(settingsResponse.Success) adminSettings = new(settingsResponse.Data);

            var configResponse = await _admin.GetCurrentMillistreamSymbols();
            if(configResponse.Success) MillistreamConfigs = configResponse.Data;

            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Although the button says Find All, this asks the engine to reset the symbols and shows the
    /// list it returns. On failure the table keeps its old rows.
    /// </summary>
    public async Task SearchAll()
    {
        // Set before the await, so the render Blazor makes when the handler yields already shows
        // the disabled buttons and the loading table.
        IsBusy = true;

        var response = await _admin.ResetMillistreamSymbols();
        if(response.Success) MillistreamConfigs = response.Data;

        IsBusy = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// A blank or whitespace search keeps every row. Otherwise a row stays only if Identifier
    /// starts with the text, case-sensitively: searching 12 keeps 1234 but drops 5123. Symbol and
    /// Name are never matched.
    /// </summary>
    private bool FilterFunc(InstrumentConfig element)
    {
        if (string.IsNullOrWhiteSpace(searchString))
            return true;
        if (element.Identifier.StartsWith(searchString))
            return true;
        return false;
    }

    /// <summary>
    /// An async void handler wrapped in an EventCallback looks finished to Blazor at its first
    /// await. Blazor therefore renders once there, showing IsBusy, and the final state appears only
    /// through the explicit StateHasChanged at the end.
    /// </summary>
    async void SaveSettings()
    {
        // With nothing loaded there is nothing to save, and IsBusy is left untouched.
        if (adminSettings == null) return;

        IsBusy = true;

        // The success message appears only when the engine reports the save as successful.
        var response = await _admin.SaveSettings(adminSettings.Settings);
        if (response.Success) _snack.Add("Settings Saved", Severity.Success);
        else _snack.Add("Settings could not be saved", Severity.Error);

        IsBusy = false;
        await InvokeAsync(StateHasChanged);
    }


    async void ResetMillistreamFeed()
    {
        IsBusy = true;

        var response = await _admin.ResetMillistreamFeed();
        // Only success is reported; a failed restart shows no message.
        if(response.Success ) _snack.Add("Millistream Feed restarted", Severity.Success);

        IsBusy = false;
        await InvokeAsync(StateHasChanged);
    }
}
