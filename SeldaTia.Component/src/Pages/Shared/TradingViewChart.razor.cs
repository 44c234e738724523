/*
 * Blazor component that hosts a script-drawn chart. It renders a container div whose id is a short
 * random Name, an optional row of per-line labels with colour pickers, and a hidden tooltip block.
 * Every script call carries Name, so several charts can share one page. After the first render it
 * asks the script to build the chart and hands over a reference to itself, so the script can call
 * LoadData back. Lines live in lines, keyed by DisplayName. The public methods update that
 * dictionary for the labels, then send the matching series command through CallApi, which holds
 * every call except GetRange until the chart exists.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using MudBlazor.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SeldaTia.Component.Pages.Shared
{
    /// <summary>
    /// Builds its markup by hand in BuildRenderTree rather than from a template, so the literal
    /// sequence numbers below only need to be unique and stable within each builder or nested
    /// fragment.
    /// </summary>
    public class TradingViewChart : ComponentBase
    {
        /// <summary>
        /// SVG path markup passed as the Icon of MudIconButton: CloseIcon on the remove button,
        /// CheckIcon and CancelIcon in the colour picker.
        /// </summary>
        private const string CloseIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12 19 6.41z\"/>";
        private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.2L4.8 12l-1.4 1.4L9 19 21 7l-1.4-1.4L9 16.2z\"/>";
        private const string CancelIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2zm5 13.59L15.59 17 12 13.41 8.41 17 7 15.59 10.59 12 7 8.41 8.41 7 12 10.59 15.59 7 17 8.41 13.41 12 17 15.59z\"/>";

        [Inject] private IJSRuntime js { get; set; } = null!;
        [Parameter] public bool ShowLabels { get; set; } = true;
        [Parameter] public string Class { get; set; } = string.Empty;
        [Parameter] public string Style { get; set; } = string.Empty;
        /// <summary>
        /// Receives the from value of each LoadData call made by the script.
        /// </summary>
        [Parameter] public EventCallback<double> OnLoadMoreData { get; set; }
        /// <summary>
        /// Raised by a label's remove button with that line's handler; the component does not drop
        /// the line itself, only DeleteLine does.
        /// </summary>
        [Parameter] public EventCallback<ChartHandler> OnCharthandlerDelete { get; set; }
        [Parameter] public bool AllowRemove { get; set; } = false;
        /// <summary>
        /// Read once, when makeChart is called after the first render; later changes are not sent
        /// to the script.
        /// </summary>
        [Parameter] public bool LoadHistory { get; set; } = false;

        /// <summary>
        /// The first dash-separated group of a GUID, eight hex characters. It is the DOM id of the
        /// chart div, the prefix of the tooltip ids, and the first argument of every script call.
        /// </summary>
        private string Name = Guid.NewGuid().ToString().Split('-')[0];
        public string ChartId => Name;
        /// <summary>
        /// CurrentStart and CurrentEnd are set only by LoadData, so they hold the last range the
        /// script asked for.
        /// </summary>
        public double CurrentStart { get; private set; }
        public double CurrentEnd { get; private set; }
        /// <summary>
        /// Set to the first point's Id by the array overload of CreateLine, and reset to the
        /// current UTC time by ResetLine and Clear.
        /// </summary>
        public DateTime StartTime { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Keyed by DisplayName, so adding a handler with a name already present replaces the old
        /// entry; labels and tooltip rows render in the dictionary's enumeration order.
        /// </summary>
        public readonly Dictionary<string, ChartHandler> lines = [];

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "position-relative h-100");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "w-100 h-100 " + Class);
            builder.AddAttribute(4, "style", "background:var(--mud-palette-background);" + Style);
            builder.AddAttribute(5, "id", Name);
            builder.CloseElement();

            // The label bar sits at z-index 3 over the chart; the tooltip below uses 5 so it shows
            // above the labels.
            if (ShowLabels)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "style", "top:0px;left:0px;z-index:3;padding-top:5px;background:var(--mud-palette-background)");
                builder.AddAttribute(8, "class", "d-flex flex-wrap px-1 position-absolute align-items-center bg-opacity-75");
                // Each line gets a label stack followed by a popover whose Open state is the
                // handler's ShowColor flag, so setting that flag and re-rendering shows or hides
                // its colour picker.
                foreach (var item in lines.Values)
                {
                    builder.OpenComponent<MudStack>(9);
                    builder.AddComponentParameter(10, "Class", "mx-1 mt-1 px-1 border border-light border-1 border-opacity-25 rounded-2");
                    builder.AddComponentParameter(11, "Spacing", 1);
                    builder.AddComponentParameter(12, "Row", true);
                    builder.AddComponentParameter(13, "AlignItems", (AlignItems?)AlignItems.Center);
                    builder.AddAttribute(14, "ChildContent", RenderLabel(item));
                    builder.CloseComponent();
                    builder.AddMarkupContent(50, "\n                ");
                    builder.OpenComponent<MudPopover>(51);
                    builder.AddComponentParameter(52, "Open", item.ShowColor);
                    builder.AddAttribute(53, "ChildContent", RenderColorPicker(item));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            // The tooltip starts with display:none and has one row per line, whose id is Name, an
            // underscore and the DisplayName. This lets each row be found by id in the page.
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "id", Name + "_tooltip");
            builder.AddAttribute(86, "class", "bg-dark bg-opacity-75 py-1 px-2 border border-light border-opacity-25 position-absolute");
            builder.AddAttribute(87, "style", "display:none;z-index:5");
            builder.AddMarkupContent(88, "<div class=\"fs-7 opacity-75\"></div>\n        ");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "id", Name + "_container");
            foreach (var c in lines.Values)
            {
                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "id", Name + "_" + c.DisplayName);
                builder.AddAttribute(93, "style", "color:" + c.Color);
                builder.AddContent(94, c.SimplifiedName);
                // The value span is rendered empty; nothing in this class writes into it.
                builder.AddMarkupContent(95, "\n                    <span class=\"float-end ps-2\" style=\"color:white\"></span>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        private RenderFragment RenderLabel(ChartHandler item) => builder =>
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "style", "height:15px;width:15px;background:" + item.Color);
            // Creating the callback with this as receiver makes Blazor re-render this component
            // after the click, which opens the popover bound to ShowColor.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => item.ShowColor = true));
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n                    ");
            builder.OpenComponent<MudTooltip>(19);
            builder.AddAttribute(20, "TooltipContent", RenderTooltip(item));
            builder.AddAttribute(39, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenComponent<MudText>(40);
                inner.AddComponentParameter(41, "Class", "user-select-none");
                inner.AddComponentParameter(42, "Typo", Typo.caption);
                inner.AddComponentParameter(43, "Align", Align.Center);
                inner.AddAttribute(44, "ChildContent", (RenderFragment)(text => text.AddContent(45, item.SimplifiedName)));
                inner.CloseComponent();
            }));
            builder.CloseComponent();
            // The remove button only raises OnCharthandlerDelete; the line stays in lines until
            // the parent calls DeleteLine or Clear.
            if (AllowRemove)
            {
                builder.OpenComponent<MudIconButton>(46);
                builder.AddComponentParameter(47, "Icon", CloseIcon);
                builder.AddComponentParameter(48, "Size", Size.Small);
                builder.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => OnCharthandlerDelete.InvokeAsync(item)));
                builder.CloseComponent();
            }
        };

        private static RenderFragment RenderTooltip(ChartHandler item) => builder =>
        {
            // The Source row appears only for a non-empty Source; Name and Group rows are always
            // shown.
            if (!string.IsNullOrEmpty(item.Source))
            {
                builder.OpenComponent<MudText>(21);
                builder.AddComponentParameter(22, "Class", "fs-7");
                builder.AddComponentParameter(23, "Align", Align.Left);
                builder.AddAttribute(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, item.Source)));
                builder.CloseComponent();
            }
            builder.OpenComponent<MudText>(26);
            builder.AddComponentParameter(27, "Class", "fs-7");
            builder.AddComponentParameter(28, "Align", Align.Left);
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(30, "Name:  ");
                text.AddContent(31, item.DisplayName);
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(32, "\n                            ");
            builder.OpenComponent<MudText>(33);
            builder.AddComponentParameter(34, "Class", "fs-7");
            builder.AddComponentParameter(35, "Align", Align.Left);
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(37, "Group: ");
                text.AddContent(38, item.GroupName);
            }));
            builder.CloseComponent();
        };

        private RenderFragment RenderColorPicker(ChartHandler item) => builder =>
        {
            builder.OpenComponent<MudPaper>(54);
            builder.AddComponentParameter(55, "Elevation", 4);
            builder.AddComponentParameter(56, "Class", "p-2");
            builder.AddAttribute(57, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudText>(58);
                paper.AddComponentParameter(59, "Typo", Typo.h6);
                paper.AddAttribute(60, "ChildContent", (RenderFragment)(text => text.AddContent(61, item.SimplifiedName)));
                paper.CloseComponent();
                paper.AddMarkupContent(62, "\n                        ");
                paper.OpenComponent<MudColorPicker>(63);
                paper.AddComponentParameter(64, "ColorPickerMode", ColorPickerMode.HEX);
                paper.AddComponentParameter(65, "PickerVariant", PickerVariant.Static);
                paper.AddComponentParameter(66, "Variant", Variant.Text);
                paper.AddComponentParameter(67, "ShowToolbar", true);
                paper.AddComponentParameter(68, "Editable", false);
                // The stored colour string is converted to MudColor for the picker, and
                // ValueChanged writes MudColor.Value back as a string.
                paper.AddComponentParameter(69, "Value", (MudColor)item.Color);
                // Picking a colour changes item.Color at once, so the swatch re-renders with it,
                // but the chart series keeps its old colour until the check button runs
                // UpdateLine.
                paper.AddComponentParameter(70, "ValueChanged", EventCallback.Factory.Create<MudColor>(this, x => item.Color = x.Value));
                paper.CloseComponent();
                paper.AddMarkupContent(71, "\n\n                        ");
                paper.OpenElement(72, "div");
                paper.AddAttribute(73, "class", "d-flex float-end");
                paper.OpenComponent<MudIconButton>(74);
                paper.AddComponentParameter(75, "Icon", CheckIcon);
                paper.AddComponentParameter(76, "Color", Color.Success);
                paper.AddComponentParameter(77, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateLine(item.DisplayName, item.Color)));
                paper.CloseComponent();
                paper.AddMarkupContent(78, "\n                            ");
                paper.OpenComponent<MudIconButton>(79);
                paper.AddComponentParameter(80, "Icon", CancelIcon);
                paper.AddComponentParameter(81, "Class", "float-end");
                paper.AddComponentParameter(82, "Color", Color.Error);
                // Cancel only closes the popover; a colour already picked stays in item.Color.
                paper.AddComponentParameter(83, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => item.ShowColor = false));
                paper.CloseComponent();
                paper.CloseElement();
            }));
            builder.CloseComponent();
        };

        /// <summary>Completes once the script has made the chart; the other script calls wait for it.</summary>
        private readonly TaskCompletionSource _made = new();

        /// <summary>
        /// Runs as async void, so exceptions from makeChart are not returned to any caller; the
        /// chart is built only once, on the first render.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                await Task.Delay(100);
                // The DotNetObjectReference lets the script call the JSInvokable LoadData on this
                // instance.
                await js.InvokeVoidAsync("makeChart", Name, LoadHistory, DotNetObjectReference.Create(this));
                // Completing _made releases every CallApi that was waiting, in the order those
                // awaits resumed.
                _made.TrySetResult();
            }
        }
        /// <summary>
        /// Called by the script with a range. It records both ends, then passes only from to
        /// OnLoadMoreData.
        /// </summary>
        [JSInvokable]
        public async void LoadData(double from, double to)
        {
            CurrentStart = from;
            CurrentEnd = to;
            await OnLoadMoreData.InvokeAsync(from);
        }
        /// <summary>
        /// Calls the script directly, without waiting for _made. It returns the script's integer,
        /// or 0 when the call reports failure.
        /// </summary>
        public async Task<int> GetRange()
        {
            var (s, d) = await js.InvokeAsyncWithErrorHandling<int>("getRange", Name);
            return s ? d : 0;
        }
        /// <summary>
        /// Zips parallel arrays into points. Extra elements in the longer array are ignored: 5
        /// values with 3 times give 3 points.
        /// </summary>
        public async Task CreateLine(ChartHandler line, double[] data, DateTime[] time)
        {
            lines[line.DisplayName] = line;
            List<ChartContent> all = [];
            int len = Math.Min(time.Length, data.Length);
            for (int i = 0; i < len; i++)
            {
                all.Add(new ChartContent(line.DisplayName, data[i], time[i]));
            }
            // Calls StateHasChanged directly, unlike the other overloads, so this overload must
            // run on the component's dispatcher.
            StateHasChanged();
            await CallApi("createSeries", Name, line);
            if (all.Count > 0)
            {
                await SetData(line.DisplayName, all);
            }
        }
        /// <summary>
        /// Routes to the IEnumerable overload with no points, so only createSeries is sent.
        /// </summary>
        public Task CreateLine(ChartHandler line) => CreateLine(line, Enumerable.Empty<ChartContent>());
        public async Task CreateLine(ChartHandler line, ChartContent[] data)
        {
            lines[line.DisplayName] = line;
            await InvokeAsync(StateHasChanged);
            // With a null array the line is added to lines and shown as a label, but createSeries
            // is not sent.
            if (data == null) return;
            if (data.Length > 0)
            {
                // Only this overload moves StartTime, taking the Id of the first point as given,
                // before SetData filters or sorts.
                StartTime = data[0].Id;
            }
            await CallApi("createSeries", Name, line);
            if (data.Length > 0)
            {
                await SetData(line.DisplayName, data);
            }
        }
        public async Task CreateLine(ChartHandler line, IEnumerable<ChartContent> data)
        {
            lines[line.DisplayName] = line;
            await InvokeAsync(StateHasChanged);
            await CallApi("createSeries", Name, line);
            // Any() and SetData each enumerate data, so a lazy sequence is evaluated twice.
            if (data.Any())
            {
                await SetData(line.DisplayName, data);
            }
        }
        /// <summary>
        /// Sends the point as is; unlike SetData, no filtering by Time is applied.
        /// </summary>
        public async Task UpdateData(string line, ChartContent chartContents)
        {
            await CallApi("updateSeries", Name, line, chartContents);
        }
        /// <summary>
        /// Does nothing for an unknown name. Otherwise it stores the colour, closes the picker,
        /// re-renders the label, and sends the colour to the series.
        /// </summary>
        public async Task UpdateLine(string line, string color)
        {
            if (lines.TryGetValue(line, out var value))
            {
                value.Color = color;
                value.ShowColor = false;
                StateHasChanged();
                await CallApi("setSeriesOption", Name, line, color);
            }
        }

        /// <summary>
        /// The markers array goes to the script as one argument, after Name and line, because
        /// CallApi's params array already holds other values.
        /// </summary>
        public async Task SetMarker(string line, params object[] markers)
        {
            await CallApi("setMarkers", Name, line, markers);
        }
        public async Task UpdateMarker(string line, object marker)
        {
            await CallApi("updateMarker", Name, line, marker);
        }
        /// <summary>
        /// Sends deleteSeries even when the name was not in lines.
        /// </summary>
        public async Task DeleteLine(string line)
        {
            lines.Remove(line);
            StateHasChanged();
            await CallApi("deleteSeries", Name, line);
        }
        /// <summary>
        /// Passes the points to historyData unchanged, with no Time filtering or sorting.
        /// </summary>
        public async Task HistoryData(string symbol, ChartContent[] datas)
        {
            await CallApi("historyData", Name, symbol, datas);
        }
        /// <summary>
        /// Drops points with Time 0 or less, keeps the first point for each Time, and sorts
        /// ascending. Times 3, 1, 3, 0 become 1, 3, and the second point with Time 3 is dropped.
        /// </summary>
        public async Task SetData(string symbol, IEnumerable<ChartContent> obj)
        {
            var rawdata = obj.Where(x => x.Time > 0)
                .DistinctBy(x => x.Time)
                .OrderBy(x => x.Time)
                .ToList();
            await CallApi("setData", Name, symbol, rawdata);
        }
        /// <summary>
        /// Rebuilds the series by deleting it and creating it again from the stored handler, which
        /// leaves it with no data. For an unknown name only StartTime changes.
        /// </summary>
        public async Task ResetLine(string line)
        {
            StartTime = DateTime.UtcNow;
            if (lines.TryGetValue(line, out var old))
            {
                await CallApi("deleteSeries", Name, line);
                await CallApi("createSeries", Name, old);
            }
        }
        public async Task Clear()
        {
            StartTime = DateTime.UtcNow;
            // Loops over a copy, because another redraw may add lines while this one awaits the
            // script, which would invalidate the enumerator of lines itself.
            foreach (var x in lines.Values.ToList())
            {
                await CallApi("deleteSeries", Name, x.DisplayName);
            }
            lines.Clear();
            await InvokeAsync(StateHasChanged);
        }
        /// <summary>
        /// Sets the ShowLabels parameter from code; if the parent passes ShowLabels, its next
        /// render sets it back.
        /// </summary>
        public async void ShowLabelUpdate(bool labelState)
        {
            ShowLabels = labelState;
            await InvokeAsync(StateHasChanged);
        }
        /// <summary>
        /// Awaits _made first, so calls made before makeChart returns are held rather than sent to
        /// a chart that does not exist yet.
        /// </summary>
        private async Task CallApi(string function, params object[] args)
        {
            await _made.Task;
            await js.InvokeVoidAsync(function, args);
        }
    }
}
