/*
 * Shows server log files on a two-column admin page: a tree on the left groups log entries by node
 * and lists them newest first, and a table on the right shows the lines of the chosen file. After
 * the first render the page loads node state and then the list of log names. A tree click fetches
 * that file's lines through the dashboard engine and stores them in Lines, with the file in
 * _currentLog; the table, the title and the Download button all read these two fields. Downloading
 * reuses the loaded lines, or fetches them if none are loaded, joins them into text and hands the
 * stream to a JavaScript function that saves it.
 */
using SeldaTia.Component.Interfaces;
using Lanrafen.Model.Node;
using Lanrafen.Model.Configs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SeldaTia.Component.Containers;
using Microsoft.JSInterop;
using MudBlazor;
using System.Text;

namespace SeldaTia.Component.Pages.Admin;

[Route("/admin/logs")]
[Layout(typeof(AdminLayout))]
public class AdminLogs : ComponentBase
{
    /// <summary>
    /// Log entries left after first-render deduplication; stays empty if the name request fails, so
    /// the tree then shows no nodes.
    /// </summary>
    private LogData[] LogFiles = Array.Empty<LogData>();
    /// <summary>
    /// Lines of the selected file as shown in the table; only a successful fetch replaces them.
    /// </summary>
    private LogLine[] Lines = Array.Empty<LogLine>();
    /// <summary>
    /// The entry the user last clicked; null until then, which disables Download and shows the
    /// placeholder title.
    /// </summary>
    private LogData? _currentLog;

    [Inject]
    private IJSRuntime _js { get; set; } = default!;

    [Inject]
    private UserStateProvider _provider { get; set; } = default!;

    [Inject]
    private IDashboardEngine _dash { get; set; } = default!;

    private bool IsBusy { get; set; }

    /// <summary>
    /// Raised by each tree click, so a response can tell whether a newer click happened while it
    /// was pending.
    /// </summary>
    private int _logRequest;

    /// <summary>
    /// Gives the tree 2 of the grid's 12 columns and the viewer 10. Sequence numbers inside each
    /// child fragment start again at 0 because every RenderFragment writes to its own builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 1);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(0);
            grid.AddComponentParameter(1, "xs", 2);
            grid.AddComponentParameter(2, "ChildContent", (RenderFragment)BuildLogTree);
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(3);
            grid.AddComponentParameter(4, "xs", 10);
            grid.AddComponentParameter(5, "ChildContent", (RenderFragment)BuildLogView);
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildLogTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Class", "p-3");
        builder.AddComponentParameter(2, "Typo", Typo.h5);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Logs")));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(4);
        builder.CloseComponent();

        builder.OpenComponent<MudTreeView<string>>(5);
        builder.AddComponentParameter(6, "Height", "75vh");
        builder.AddComponentParameter(7, "ExpandOnClick", true);
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(tree =>
        {
            // Entries with a null, empty or blank node name fall into one "Main" group, so a file
            // with NodeName null and one with "" share a tree node; groups appear in key order.
            foreach (var nodeGroup in LogFiles.GroupBy(x => NormalizeNodeName(x.NodeName)).OrderBy(x => x.Key))
            {
                var nodeName = nodeGroup.Key;

                tree.OpenComponent<MudTreeViewItem<string>>(0);
                tree.AddComponentParameter(1, "Expanded", false);
                tree.AddComponentParameter(2, "Value", "node:" + nodeName);
                tree.AddComponentParameter(3, "Text", nodeName);
                tree.AddComponentParameter(4, "ChildContent", (RenderFragment)(items =>
                {
                    foreach (var item in nodeGroup.OrderByDescending(x => x.DateTime))
                    {
                        items.OpenComponent<MudTreeViewItem<string>>(0);
                        // The lambda captures this iteration's item, so each leaf opens its own
                        // file.
                        items.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => OnSelectedAction(item)));
                        items.AddComponentParameter(2, "Value", BuildLogItemValue(item));
                        items.AddComponentParameter(3, "Text", BuildLogItemLabel(item));
                        items.CloseComponent();
                    }
                }));
                tree.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void BuildLogView(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Class", "px-2 pt-2");
        builder.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(4, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudText>(0);
            stack.AddComponentParameter(1, "Typo", Typo.body2);
            stack.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, GetSelectedLogTitle())));
            stack.CloseComponent();

            stack.OpenComponent<MudButton>(3);
            stack.AddComponentParameter(4, "Variant", Variant.Outlined);
            // Disabled until a file is chosen and while a fetch is running.
            stack.AddComponentParameter(5, "Disabled", _currentLog == null || IsBusy);
            stack.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadSelectedLog));
            stack.AddComponentParameter(7, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Download")));
            stack.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTable<LogLine>>(6);
        // The table renders whatever array Lines holds at render time, and Loading shows the busy
        // indicator during a fetch.
        builder.AddComponentParameter(7, "Items", Lines);
        builder.AddComponentParameter(8, "Dense", true);
        builder.AddComponentParameter(9, "Loading", IsBusy);
        builder.AddComponentParameter(10, "Hover", true);
        builder.AddComponentParameter(11, "FixedHeader", true);
        builder.AddComponentParameter(12, "Height", "82vh");
        builder.AddComponentParameter(13, "Style", "overflow:auto");
        builder.AddComponentParameter(14, "ColGroup", (RenderFragment)(cols =>
        {
            // Fixed widths: 20% for the time column, 80% for the log text.
            cols.AddMarkupContent(0, "<col style=\"width:20%;\">\n<col style=\"width:80%;\">");
        }));
        builder.AddComponentParameter(15, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudTh>(0);
            header.AddComponentParameter(1, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, "Time")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(2);
            header.AddComponentParameter(3, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, "Log")));
            header.CloseComponent();
        }));
        builder.AddComponentParameter(16, "RowTemplate", (RenderFragment<LogLine>)(context => row =>
        {
            row.OpenComponent<MudTd>(0);
            row.AddComponentParameter(1, "DataLabel", "Time");
            row.AddComponentParameter(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, context.Date)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(3);
            row.AddComponentParameter(4, "Style", "text-wrap:normal");
            row.AddComponentParameter(5, "DataLabel", "Log");
            row.AddComponentParameter(6, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, context.Data)));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs after every render but does work only on the first. Being async void, it cannot be
    /// awaited by the component, so the closing StateHasChanged, sent through InvokeAsync, is what
    /// makes the tree show the loaded names.
    /// </summary>
    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        if (firstRender)
        {
            // Node state is initialised before the log names are requested.
            await _provider.InitializeNodes(false);

            var response = await _dash.GetLogNames();

            if (response.Success)
            {
                // Entries whose Path matches when case is ignored collapse to the first one
                // returned; two paths that differ only in letter case give a single tree item.
                LogFiles = response.Data
                                    .GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                                    .Select(x => x.First())
                                    .ToArray();
            }

            await this.InvokeAsync(this.StateHasChanged);
        }
    }

    /// <summary>
    /// Fired from a tree item click. Each click starts its own request and nothing cancels the
    /// earlier one; when two overlap, only the most recent one sets Lines and clears IsBusy.
    /// </summary>
    private async void OnSelectedAction(LogData? file)
    {
        // This click's number is taken before the await; any later click raises _logRequest, so
        // the check after the await drops this response.
        var request = ++_logRequest;
        _currentLog = file;
        this.IsBusy = true;

        var response = await _dash.GetLogs(_currentLog);
        if (request != _logRequest)
            return;

        if (response.Success)
        {
            Lines = response.Data;
        }

        // IsBusy is cleared whether or not the fetch succeeded, and the re-render shows the new
        // lines and busy state.
        this.IsBusy = false;
        this.StateHasChanged();
    }

    private static string NormalizeNodeName(string? nodeName)
    {
        // Null, empty or whitespace-only names become "Main"; any other name is kept as it is.
        return string.IsNullOrWhiteSpace(nodeName) ? "Main" : nodeName;
    }

    private static string BuildLogItemLabel(LogData logData)
    {
        // The date is written in dd MMM yyyy form using the current culture, followed by (I) for
        // info logs or (E) for error logs.
        return $"{logData.DateTime:dd MMM yyyy} ({(logData.Info ? "I" : "E")})";
    }

    private static string BuildLogItemValue(LogData logData)
    {
        return $"{NormalizeNodeName(logData.NodeName)}|{(logData.Info ? "I" : "E")}|{logData.FileName}";
    }

    private string GetSelectedLogTitle()
    {
        if (_currentLog == null)
        {
            return "Select a log file";
        }

        // The title reads node / level / label; a Main error file, for instance, gives "Main /
        // Error / " followed by its label.
        var level = _currentLog.Info ? "Info" : "Error";
        return $"{NormalizeNodeName(_currentLog.NodeName)} / {level} / {BuildLogItemLabel(_currentLog)}";
    }

    /// <summary>
    /// Uses the lines already shown when there are any. Otherwise it fetches the selected file once
    /// without touching Lines or IsBusy, and it does nothing if that still gives no lines.
    /// </summary>
    private async Task DownloadSelectedLog()
    {
        if (_currentLog == null)
        {
            return;
        }

        var currentLines = Lines;

        if (currentLines.Length == 0)
        {
            var response = await _dash.GetLogs(_currentLog);

            if (response.Success)
            {
                currentLines = response.Data;
            }
        }

        if (currentLines.Length == 0)
        {
            return;
        }

        var content = BuildLogContent(currentLines);
        // Both streams are disposed when the method ends, after the JavaScript call has finished.
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
        using var dotStream = new DotNetStreamReference(stream);

        // The browser-side function receives the suggested file name and the stream reference.
        await _js.InvokeVoidAsync("downloadFileFromStream", BuildDownloadFileName(_currentLog), dotStream);
    }

    private static string BuildLogContent(IEnumerable<LogLine> lines)
    {
        return string.Join(Environment.NewLine, lines.Select(BuildLogLine));
    }

    private static string BuildLogLine(LogLine? line)
    {
        // A line with no date is written as its text alone, or as an empty string if the line or
        // its text is null; any other line is written as date, colon, space, text.
        if (string.IsNullOrWhiteSpace(line?.Date))
        {
            return line?.Data ?? string.Empty;
        }

        return line.Date + ": " + line?.Data;
    }

    private static string BuildDownloadFileName(LogData logData)
    {
        var nodeName = NormalizeNodeName(logData.NodeName);
        var level = logData.Info ? "Info" : "Error";
        // Falls back to a date-based name in dd_MM_yyyy.log form when the entry has no file name.
        var fileName = string.IsNullOrWhiteSpace(logData.FileName)
            ? $"{logData.DateTime:dd_MM_yyyy}.log"
            : logData.FileName;

        // For example, NodeName null, Info false and FileName app.log give Main_Error_app.log.
        return $"{nodeName}_{level}_{SanitizeFileName(fileName)}";
    }

    private static string SanitizeFileName(string fileName)
    {
        // Each character in the platform's invalid-file-name set becomes an underscore, so the
        // length stays the same.
        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(fileName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
    }
}
