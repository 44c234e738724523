/*
 * Serves the /logs page: it lists log files grouped by node and shows one file's lines in a
 * virtualized table, with a download option. On the first render it initializes the nodes, fetches
 * the log list from the dashboard engine, removes entries with duplicate paths and re-renders. The
 * Error/Info buttons set IsInfo, which filters the tree's leaves. Clicking a leaf loads that
 * file's lines into Lines, and _loadVersion discards replies that arrive after a newer click.
 * Download writes the loaded lines, or freshly fetched ones if none are loaded, to a text stream
 * passed to a JavaScript function.
 */
using Lanrafen.Model;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using System.IO;
using System.Text;

namespace SeldaTia.Component.Pages.Histories
{
    [Layout(typeof(Shared.UserLayout))]
    [Route("/logs")]
    public class LogsPage : ComponentBase
    {
        [Inject] private IJSRuntime _js { get; set; } = default!;
        [Inject] private UserStateProvider _provider { get; set; } = default!;
        [Inject] private IDashboardEngine _dash { get; set; } = default!;
        /// <summary>
        /// False by default, so the tree first shows error logs; it also sets which of the two
        /// buttons is highlighted.
        /// </summary>
        private bool IsInfo;

        private bool IsBusy { get; set; }
        /// <summary>
        /// Stays empty until the first-render fetch completes, and is set to empty again if that
        /// fetch fails.
        /// </summary>
        private LogData[] LogFiles = Array.Empty<LogData>();
        /// <summary>
        /// Set as soon as a leaf is clicked, before its lines arrive, so the title changes at once
        /// while Download stays disabled through IsBusy.
        /// </summary>
        private LogData? _currentLog;
        /// <summary>
        /// The table is given this same list instance, so it is cleared and refilled in place
        /// rather than replaced.
        /// </summary>
        private List<LogLine> Lines = new();
        /// <summary>
        /// Raised on every leaf click; a load applies its result only if the counter still matches
        /// the value it took.
        /// </summary>
        private int _loadVersion;

        /// <summary>
        /// Splits the 12-column grid into a 2-wide tree pane and a 10-wide viewer pane.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudGrid>(0);
            builder.AddComponentParameter(1, "Spacing", 1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(3);
                grid.AddComponentParameter(4, "xs", 2);
                grid.AddAttribute(5, "ChildContent", (RenderFragment)RenderLogTree);
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(6);
                grid.AddComponentParameter(7, "xs", 10);
                grid.AddAttribute(8, "ChildContent", (RenderFragment)RenderLogView);
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderLogTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddComponentParameter(1, "Class", "m-2");
            builder.AddComponentParameter(2, "Justify", Justify.Center);
            builder.AddComponentParameter(3, "Row", true);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudButton>(5);
                stack.AddComponentParameter(6, "Color", IsInfo ? Color.Default : Color.Error);
                stack.AddComponentParameter(7, "Variant", Variant.Outlined);
                stack.AddComponentParameter(8, "Style", "width:125px");
                stack.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnLogTypeChange(false)));
                stack.AddAttribute(10, "ChildContent", (RenderFragment)(content => content.AddContent(11, "Error")));
                stack.CloseComponent();

                stack.OpenComponent<MudButton>(12);
                stack.AddComponentParameter(13, "Color", IsInfo ? Color.Success : Color.Default);
                stack.AddComponentParameter(14, "Variant", Variant.Outlined);
                stack.AddComponentParameter(15, "Style", "width:125px");
                stack.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnLogTypeChange(true)));
                stack.AddAttribute(17, "ChildContent", (RenderFragment)(content => content.AddContent(18, "Info")));
                stack.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudText>(19);
            builder.AddComponentParameter(20, "Class", "p-3");
            builder.AddComponentParameter(21, "Typo", Typo.h5);
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(content => content.AddContent(23, "Logs")));
            builder.CloseComponent();

            builder.OpenComponent<MudDivider>(24);
            builder.CloseComponent();

            builder.OpenComponent<MudTreeView<string>>(25);
            builder.AddComponentParameter(26, "Height", "75vh");
            builder.AddComponentParameter(27, "ExpandOnClick", true);
            builder.AddAttribute(28, "ChildContent", (RenderFragment)(tree =>
            {
                // Blank node names fall under "Main". Every node gets a branch even when none of
                // its files match the current level, which leaves that branch empty.
                foreach (IGrouping<string, LogData> group in LogFiles.GroupBy(x => NormalizeNodeName(x.NodeName)))
                {
                    string nodeName = group.Key;
                    tree.OpenComponent<MudTreeViewItem<string>>(29);
                    tree.AddComponentParameter(30, "Expanded", false);
                    tree.AddComponentParameter(31, "Value", "node:" + nodeName);
                    tree.AddComponentParameter(32, "Text", nodeName);
                    tree.AddAttribute(33, "ChildContent", (RenderFragment)(items =>
                    {
                        // Newest files come first within each node.
                        foreach (LogData item in group.Where(x => x.Info == IsInfo).OrderByDescending(x => x.DateTime))
                        {
                            items.OpenComponent<MudTreeViewItem<string>>(34);
                            // Each loop iteration has its own item variable, so each leaf passes
                            // its own LogData to the handler.
                            items.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs _) => OnSelectedAction(item)));
                            // For example, a blank node name, an error log and file name app.log
                            // give "Main|E|app.log".
                            items.AddComponentParameter(36, "Value", BuildLogItemValue(item));
                            items.AddComponentParameter(37, "Text", BuildLogItemLabel(item));
                            items.CloseComponent();
                        }
                    }));
                    tree.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        private void RenderLogView(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddComponentParameter(1, "Row", true);
            builder.AddComponentParameter(2, "Class", "px-2 pt-2");
            builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(4, "Justify", Justify.SpaceBetween);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(6);
                stack.AddComponentParameter(7, "Typo", Typo.body2);
                stack.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, GetSelectedLogTitle())));
                stack.CloseComponent();

                stack.OpenComponent<MudButton>(10);
                stack.AddComponentParameter(11, "Variant", Variant.Outlined);
                // Stays disabled until a file is chosen and while that file is loading.
                stack.AddComponentParameter(12, "Disabled", _currentLog == null || IsBusy);
                stack.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadSelectedLog));
                stack.AddAttribute(14, "ChildContent", (RenderFragment)(content => content.AddContent(15, "Download")));
                stack.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudTable<LogLine>>(16);
            builder.AddComponentParameter(17, "Items", Lines);
            builder.AddComponentParameter(18, "Dense", true);
            builder.AddComponentParameter(19, "Loading", IsBusy);
            builder.AddComponentParameter(20, "FixedHeader", true);
            builder.AddComponentParameter(21, "Virtualize", true);
            builder.AddComponentParameter(22, "Height", "82vh");
            builder.AddComponentParameter(23, "Class", "px-2");
            builder.AddComponentParameter(24, "Style", "overflow:auto");
            builder.AddComponentParameter(25, "ColGroup", (RenderFragment)(cols =>
                cols.AddMarkupContent(26, "<col style=\"width:20%;\">\n<col style=\"width:80%;\">")));
            builder.AddComponentParameter(27, "HeaderContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudTh>(28);
                header.AddAttribute(29, "ChildContent", (RenderFragment)(content => content.AddContent(30, "Time")));
                header.CloseComponent();

                header.OpenComponent<MudTh>(31);
                header.AddAttribute(32, "ChildContent", (RenderFragment)(content => content.AddContent(33, "Log")));
                header.CloseComponent();
            }));
            builder.AddComponentParameter(34, "RowTemplate", (RenderFragment<LogLine>)(line => row =>
            {
                row.OpenComponent<MudTd>(35);
                row.AddComponentParameter(36, "DataLabel", "Time");
                row.AddAttribute(37, "ChildContent", (RenderFragment)(content => content.AddContent(38, line.Date)));
                row.CloseComponent();

                row.OpenComponent<MudTd>(39);
                row.AddComponentParameter(40, "Style", "text-wrap:normal");
                row.AddComponentParameter(41, "DataLabel", "Log");
                row.AddAttribute(42, "ChildContent", (RenderFragment)(content => content.AddContent(43, line.Data)));
                row.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs only on the first render. StateHasChanged is needed because nothing re-renders on
        /// its own after OnAfterRender finishes.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                await _provider.InitializeNodes(false);
                ActionResponse<LogData[]> response = await _dash.GetLogNames();
                // Paths are compared without regard to case, so "A.log" and "a.log" count as one
                // entry and the first is kept.
                LogFiles = response.Success ? response.Data.GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToArray() : [];
                await InvokeAsync(StateHasChanged);
            }
        }
        /// <summary>
        /// Only the flag changes. The EventCallback bound to this component re-renders the page,
        /// which refilters the tree.
        /// </summary>
        private void OnLogTypeChange(bool currentLogType)
        {
            IsInfo = currentLogType;
        }
        /// <summary>
        /// Lines is cleared before the await, so the table shows an empty loading state. If file A
        /// is clicked (version 1) and then B (version 2) before A returns, A resumes with 1 ≠ 2 and
        /// exits without touching Lines or IsBusy.
        /// </summary>
        private async void OnSelectedAction(LogData file)
        {
            int version = ++_loadVersion;
            _currentLog = file;
            IsBusy = true;
            Lines.Clear();
            ActionResponse<LogLine[]> response = await _dash.GetLogs(file);
            if (version != _loadVersion)
            {
                return;
            }
            // On failure Lines stays empty, but the busy flag is still cleared.
            if (response.Success)
            {
                Lines.AddRange(response.Data);
            }
            IsBusy = false;
            // An explicit re-render is needed because the click callback finishes at the first
            // await, and it re-rendered only once, showing the busy state.
            StateHasChanged();
        }

        private static string NormalizeNodeName(string nodeName)
        {
            // Null, empty or whitespace-only names become "Main". The tree, the item values, the
            // title and the download name all share this rule.
            return string.IsNullOrWhiteSpace(nodeName) ? "Main" : nodeName;
        }

        private static string BuildLogItemLabel(LogData logData)
        {
            // Prints the day, the abbreviated month name and the four-digit year. The month name
            // follows the current culture.
            return $"{logData.DateTime:dd MMM yyyy}";
        }

        private static string BuildLogItemValue(LogData logData)
        {
            return $"{NormalizeNodeName(logData.NodeName)}|{(logData.Info ? "I" : "E")}|{logData.FileName}";
        }

        /// <summary>
        /// Outside the placeholder case, this yields for example "Main / Error / " followed by the
        /// date label.
        /// </summary>
        private string GetSelectedLogTitle()
        {
            if (_currentLog == null)
            {
                return "Select a log file";
            }

            string level = _currentLog.Info ? "Info" : "Error";
            return $"{NormalizeNodeName(_currentLog.NodeName)} / {level} / {BuildLogItemLabel(_currentLog)}";
        }

        /// <summary>
        /// If no lines are loaded, it fetches them again without storing them in Lines or touching
        /// IsBusy. If that also gives nothing, it returns silently.
        /// </summary>
        private async Task DownloadSelectedLog()
        {
            if (_currentLog == null)
            {
                return;
            }

            List<LogLine> currentLines = Lines;
            if (currentLines.Count == 0)
            {
                ActionResponse<LogLine[]> response = await _dash.GetLogs(_currentLog);
                if (response.Success)
                {
                    currentLines = response.Data.ToList();
                }
            }

            // Covers both a failed fetch and a file that really has no lines.
            if (currentLines.Count == 0)
            {
                return;
            }

            // The using declarations dispose the stream and its reference only when the method
            // ends, after the JavaScript call has completed.
            string content = BuildLogContent(currentLines);
            using MemoryStream stream = new(Encoding.UTF8.GetBytes(content));
            using DotNetStreamReference dotStream = new(stream, leaveOpen: false);
            await _js.InvokeVoidAsync("downloadFileFromStream", BuildDownloadFileName(_currentLog), dotStream);
        }

        private static string BuildLogContent(IEnumerable<LogLine> lines)
        {
            // Joins lines with the server's newline sequence, not the browser's.
            return string.Join(Environment.NewLine, lines.Select(BuildLogLine));
        }

        private static string BuildLogLine(LogLine? line)
        {
            // A line with a blank Date gives only its Data; otherwise the output is "Date: Data".
            // A null line gives an empty string.
            return string.IsNullOrWhiteSpace(line?.Date) ? line?.Data ?? string.Empty : $"{line.Date}: {line?.Data}";
        }

        private static string BuildDownloadFileName(LogData logData)
        {
            string nodeName = NormalizeNodeName(logData.NodeName);
            string level = logData.Info ? "Info" : "Error";
            // A blank FileName falls back to the date with underscores plus ".log", so an Info log
            // with no node name gives "Main_Info_" followed by that date and ".log".
            string fileName = SanitizeFileName(string.IsNullOrWhiteSpace(logData.FileName) ? $"{logData.DateTime:dd_MM_yyyy}.log" : logData.FileName);
            return $"{nodeName}_{level}_{fileName}";
        }

        private static string SanitizeFileName(string fileName)
        {
            // Replaces each character that the platform forbids in file names with '_', keeping
            // the length. For example, "a/b.log" becomes "a_b.log".
            char[] invalidChars = Path.GetInvalidFileNameChars();
            return new string(fileName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
        }
    }
}
