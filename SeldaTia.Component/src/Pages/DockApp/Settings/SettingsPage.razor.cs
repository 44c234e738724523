/*
 * Shows a settings card with two day-count fields and buttons to upload, download and save
 * configuration. After its first render it fetches two named settings from the dashboard engine,
 * copies their integer values into the fields and re-renders. Save sends both values back under
 * the same keys. Download asks the layout engine for a backup and streams its bytes to a
 * JavaScript function. Upload reads a picked file as text and passes it to the layout engine; on
 * success it restarts the container and reloads "/app". While either transfer runs, the isBusy
 * flag replaces the action buttons with a progress bar.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Settings;


public class SettingsPage : ComponentBase
{
    #region Component Properties
    [Inject]
    private IJSRuntime _js{ get; set; }

    [Inject]
    private ILayoutEngine _layout { get; set; }

    [Inject]
    private IDashboardEngine _dash { get; set; }

    [Inject]
    NavigationManager _nav { get; set; }


    [Inject]
    private ISnackbar _snack { get; set; }

    #endregion

    #region State

    /// <summary>
    /// These defaults of 7 stay on screen until OnAfterRender loads the stored values. A key that
    /// is missing from the response keeps its default.
    /// </summary>
    private int TradeDuration = 7;
    private int FundingDuration = 7;
    /// <summary>
    /// While this is true, the actions area renders only a progress bar, so none of the three
    /// buttons can be pressed during a transfer.
    /// </summary>
    private bool isBusy = false;

    #endregion


    #region Marcup

    /// <summary>
    /// The sequence numbers are fixed literals, one per source position, and the diff uses them to
    /// match frames between renders. Any element you add needs a number that is unique within this
    /// method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(0);
        builder.AddAttribute(1, "Style", "width:600px");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardContent>(3);
            card.AddAttribute(4, "Style", "height:500px");
            card.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudNumericField<int>>(6);
                // The field's own controls stop at 0, so negative durations cannot be stepped
                // into.
                content.AddAttribute(7, "Min", 0);
                content.AddAttribute(8, "Class", "my-2");
                content.AddAttribute(9, "Margin", Margin.Dense);
                content.AddAttribute(10, "Variant", Variant.Outlined);
                content.AddAttribute(11, "Label", "Trade Panel (Days)");
                // Value and ValueChanged together form a two-way binding. The callback, created
                // with this component as its receiver, writes the new number into the field and
                // then re-renders this component.
                content.AddAttribute(12, "Value", TradeDuration);
                content.AddAttribute(13, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => { TradeDuration = value; }));
                content.CloseComponent();

                content.OpenComponent<MudNumericField<int>>(14);
                content.AddAttribute(15, "Min", 0);
                content.AddAttribute(16, "Class", "my-2");
                content.AddAttribute(17, "Margin", Margin.Dense);
                content.AddAttribute(18, "Variant", Variant.Outlined);
                content.AddAttribute(19, "Label", "Account Funding Duration");
                content.AddAttribute(20, "Value", FundingDuration);
                content.AddAttribute(21, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => { FundingDuration = value; }));
                content.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<MudCardActions>(22);
            card.AddAttribute(23, "ChildContent", (RenderFragment)(actions =>
            {
                // The early return drops every button from the row, leaving only the indeterminate
                // bar.
                if (isBusy)
                {
                    actions.OpenComponent<MudProgressLinear>(24);
                    actions.AddAttribute(25, "Indeterminate", true);
                    actions.AddAttribute(26, "Color", Color.Secondary);
                    actions.CloseComponent();
                    return;
                }

                // The input is hidden. The label-tagged button below, whose "for" is "fileInput",
                // opens its picker, so this id and that "for" must stay identical.
                actions.OpenComponent<InputFile>(27);
                actions.AddAttribute(28, "id", "fileInput");
                actions.AddAttribute(29, "accept", ".json");
                actions.AddAttribute(30, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UploadFiles));
                actions.AddAttribute(31, "hidden", true);
                // Only one file can be picked, since UploadFiles reads only e.File.
                actions.AddAttribute(32, "multiple", false);
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(33);
                // Rendering the button as a label means a click on it activates the hidden file
                // input.
                actions.AddAttribute(34, "HtmlTag", "label");
                actions.AddAttribute(35, "Variant", Variant.Filled);
                actions.AddAttribute(36, "Color", Color.Primary);
                actions.AddAttribute(37, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM14 13v4h-4v-4H7l5-5 5 5h-3z\"/>");
                actions.AddAttribute(38, "for", "fileInput");
                actions.AddAttribute(39, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(40, "Upload Config");
                }));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(41);
                actions.AddAttribute(42, "Color", Color.Secondary);
                actions.AddAttribute(43, "Variant", Variant.Filled);
                actions.AddAttribute(44, "Class", "mx-3");
                actions.AddAttribute(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAction));
                actions.AddAttribute(46, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(47, "Download Config");
                }));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(48);
                actions.AddAttribute(49, "Color", Color.Secondary);
                actions.AddAttribute(50, "Variant", Variant.Filled);
                actions.AddAttribute(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                actions.AddAttribute(52, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(53, "Save");
                }));
                actions.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loading happens only on the first render, so the settings are fetched once per component
    /// instance.
    /// </summary>
    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        if (firstRender)
        {
            // These keys must match the ones Save writes, including "FundingPaymentDuration",
            // which differs from the field name FundingDuration.
            string[] settings = ["TradeDuration", "FundingPaymentDuration"];

            var res = await _dash.GetSettings(settings);

            if (res.Success)
            {
                // FirstOrDefault yields null for an absent key, which the null checks below turn
                // into "keep the default".
                var traderSetting = res.Data.FirstOrDefault(x => x.Key == "TradeDuration");
                var fundingSetting = res.Data.FirstOrDefault(x => x.Key == "FundingPaymentDuration");
         

                if(traderSetting != null)
                {
                    TradeDuration = traderSetting.IntData;
                }

                if(fundingSetting != null)
                {
                    FundingDuration = fundingSetting.IntData;
                }

                // OnAfterRender does not re-render by itself, so the fetched values reach the
                // fields only through this call. It is marshalled with InvokeAsync because it runs
                // after an await.
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Save builds one CustomSetting per field under the same keys that OnAfterRender reads, then
    /// hands both to the dashboard engine.
    /// </summary>
    void Save()
    {
        CustomSetting[] settings = [
            new CustomSetting("TradeDuration", TradeDuration),
            new CustomSetting("FundingPaymentDuration", FundingDuration)
        ];

        var res = _dash.SaveSettings(settings);
    }


    async void DownloadAction()
    {
        // The click callback re-renders when this handler returns at its first await, so the
        // progress bar appears while the backup downloads.
        isBusy = true;

        var res = await _layout.DownloadBackup();

        if (res.Success)
        {
            // With leaveOpen false, the stream reference disposes the MemoryStream once it has
            // been consumed.
            var dotnetFileStream = new DotNetStreamReference(new MemoryStream(res.Data), false);
            // The page must define a JavaScript function "downloadFileFromStream". The downloaded
            // file is named "layout.config".
            await _js.InvokeVoidAsync("downloadFileFromStream", "layout.config", dotnetFileStream);
        }

        // This is reached whether or not the download succeeded, so the buttons always come back.
        isBusy = false;
        StateHasChanged();
    }

    async void UploadFiles(InputFileChangeEventArgs e)
    {
        isBusy = true;
        // Only the first picked file is read. The input does not allow selecting several.
        var file = e.File;

        // The limit is 1024 * 1024 * 15 = 15,728,640 bytes. A larger file makes reading fail.
        using var stream = file.OpenReadStream(maxAllowedSize: 1024 * 1024 * 15);

        using var reader = new StreamReader(stream);
        string readtext = await reader.ReadToEndAsync();

        // The whole file travels to the layout engine as a single string.
        var res = await _layout.UploadBackup(readtext);

        if (res.Success)
        {
            // After a successful upload the container is restarted first. NavigateTo with
            // forceLoad true then reloads "/app" from the server instead of routing client-side.
            await _dash.RestartContainer();
            _nav.NavigateTo("/app", true);
        }

        // This runs when the upload fails, restoring the buttons. The state change goes through
        // InvokeAsync because it follows awaits.
        isBusy = false;
        await InvokeAsync(StateHasChanged);        
    }

    #endregion
}
