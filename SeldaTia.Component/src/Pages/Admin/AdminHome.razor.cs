/*
 * Renders an admin dashboard at /admin inside AdminLayout, building the whole tree in C# through a
 * RenderTreeBuilder: three stat cards, an information card with Build and Restart All actions, and
 * a chart. After the first render it waits one second, adds a CPU line to the chart, then starts a
 * loop that fetches the admin state from the injected engine every three seconds, swaps in the new
 * adminState, re-renders and pushes the chart contents to that line. The isBusy flag is shared by
 * the restart action, the loop and the render helpers. While it is set, polling skips its fetch
 * and the action area shows a progress bar. Dispose sets _disposed, which stops the loop at its
 * next check.
 */
using SeldaTia.Component.Interfaces;
using Lanrafen.Model.Configs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.Admin
{
    [Layout(typeof(AdminLayout))]
    [Route("/admin")]
    public class AdminHome: ComponentBase, IDisposable
    {
        /// <summary>
        /// These three constants hold raw SVG path markup rather than named icons, and each is
        /// passed as the Icon parameter of the MudIcon in one stat card.
        /// </summary>
        const string CpuIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 9v4.66l-3.5 3.51V19h-1v-1.83L8 13.65V9h8m0-6h-2v4h-4V3H8v4h-.01C6.9 6.99 6 7.89 6 8.98v5.52L9.5 18v3h5v-3l3.5-3.51V9c0-1.1-.9-2-2-2V3z\"/>";

        const string MemoryIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 9H9v6h6V9zm-2 4h-2v-2h2v2zm8-2V9h-2V7c0-1.1-.9-2-2-2h-2V3h-2v2h-2V3H9v2H7c-1.1 0-2 .9-2 2v2H3v2h2v2H3v2h2v2c0 1.1.9 2 2 2h2v2h2v-2h2v2h2v-2h2c1.1 0 2-.9 2-2v-2h2v-2h-2v-2h2zm-4 6H7V7h10v10z\"/>";

        const string ConnectionIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><circle cx=\"12\" cy=\"4\" r=\"2\"/><path d=\"M19 13v-2c-1.54.02-3.09-.75-4.07-1.83l-1.29-1.43c-.17-.19-.38-.34-.61-.45-.01 0-.01-.01-.02-.01H13c-.35-.2-.75-.3-1.19-.26C10.76 7.11 10 8.04 10 9.09V15c0 1.1.9 2 2 2h5v5h2v-5.5c0-1.1-.9-2-2-2h-3v-3.45c1.29 1.07 3.25 1.94 5 1.95zm-6.17 5c-.41 1.16-1.52 2-2.83 2-1.66 0-3-1.34-3-3 0-1.31.84-2.41 2-2.83V12.1c-2.28.46-4 2.48-4 4.9 0 2.76 2.24 5 5 5 2.42 0 4.44-1.72 4.9-4h-2.07z\"/>";

        /// <summary>
        /// Provides GetAdminState for polling and Restart for the restart action; Build is reached
        /// only when the same instance also implements IAdminServerEngine.
        /// </summary>
        [Inject] IAdminEngine _admin { get; set; }

        [Inject] IDialogService _dialog { get; set; }

        /// <summary>
        /// Filled by the component reference capture in BuildRenderTree, so it stays null until the
        /// first render completes; OnAfterRender and the polling loop use it only after that point.
        /// </summary>
        Shared.TradingViewChart _tradeView;
        /// <summary>
        /// Created in OnInitialized; its DisplayName is the key SetData uses to address this line
        /// on the chart.
        /// </summary>
        ChartHandler _cpuLine;
        /// <summary>
        /// Set only by RestartAll. While true, polling fetches nothing, the build panel is hidden
        /// and the action buttons are replaced by a progress bar.
        /// </summary>
        bool isBusy;

        /// <summary>
        /// The stats of lanrafen app
        /// </summary>
        Lanrafen.Model.Node.AdminState adminState { get; set; } = new();

        /// <summary>
        /// Is component disposed, is used for main thread cancellation
        /// </summary>
        bool _disposed;

        /// <summary>
        /// Every child-content lambda reads adminState when it runs, so replacing adminState and
        /// calling StateHasChanged refreshes every card and row. Sequence numbers are fixed
        /// literals so the diff can match frames between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudGrid>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(grid =>
            {
                RenderStatCard(grid, 2, CpuIcon, Color.Primary, "CPU Usage", adminState.CpuUsage);
                RenderStatCard(grid, 3, MemoryIcon, Color.Secondary, "Total Memory Usage", adminState.MemoryUsage);
                RenderStatCard(grid, 4, ConnectionIcon, Color.Success, "Total Open Connection", adminState.ActiveConnection);

                grid.OpenComponent<MudItem>(5);
                // The lg widths 5 and 7 add up to 12, so the info card and the chart share one
                // grid row on large screens.
                grid.AddComponentParameter(6, "lg", 5);
                grid.AddAttribute(7, "ChildContent", (RenderFragment)RenderInfoCard);
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(8);
                grid.AddComponentParameter(9, "lg", 7);
                grid.AddAttribute(10, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudPaper>(11);
                    item.AddComponentParameter(12, "Class", "py-3");
                    item.AddComponentParameter(13, "Width", "95%");
                    item.AddComponentParameter(14, "Height", "500px");
                    item.AddAttribute(15, "ChildContent", (RenderFragment)(paper =>
                    {
                        paper.OpenComponent<Shared.TradingViewChart>(16);
                        // This capture runs while each render is applied and stores the chart
                        // instance that CreateLine and SetData are later called on.
                        paper.AddComponentReferenceCapture(17, value => _tradeView = (Shared.TradingViewChart)value);
                        paper.CloseComponent();
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// A small card with an icon, a title and a value
        /// </summary>
        void RenderStatCard(RenderTreeBuilder builder, int sequence, string icon, Color color, string title, object value)
        {
            // The region gives the helper its own sequence space, so each call can reuse the
            // literals 0 to 23; the caller's sequence (2, 3 or 4) tells the three cards apart.
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudItem>(0);
            // The card fills the full width on extra-small screens, takes half on small and a
            // third from medium up, which puts all three cards in one row.
            builder.AddComponentParameter(1, "xs", 12);
            builder.AddComponentParameter(2, "sm", 6);
            builder.AddComponentParameter(3, "md", 4);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudPaper>(5);
                item.AddComponentParameter(6, "Class", "d-flex flex-row pt-6 pb-4");
                item.AddComponentParameter(7, "Style", "height:100px;");
                item.AddAttribute(8, "ChildContent", (RenderFragment)(paper =>
                {
                    paper.OpenComponent<MudIcon>(9);
                    paper.AddComponentParameter(10, "Icon", icon);
                    paper.AddComponentParameter(11, "Color", color);
                    paper.AddComponentParameter(12, "Class", "mx-4");
                    paper.AddComponentParameter(13, "Style", "width:54px; height:54px;");
                    paper.CloseComponent();

                    paper.OpenElement(14, "div");
                    paper.OpenComponent<MudText>(15);
                    paper.AddComponentParameter(16, "Typo", Typo.subtitle1);
                    paper.AddComponentParameter(17, "Class", "mud-text-secondary mb-n1");
                    paper.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, title)));
                    paper.CloseComponent();
                    paper.OpenComponent<MudText>(20);
                    paper.AddComponentParameter(21, "Typo", Typo.h5);
                    // The value is typed as object, so numbers and strings alike are written out
                    // in their string form.
                    paper.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(23, value)));
                    paper.CloseComponent();
                    paper.CloseElement();
                }));
                item.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The card with the app information and the admin actions
        /// </summary>
        void RenderInfoCard(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudCard>(0);
            builder.AddComponentParameter(1, "Elevation", 5);
            builder.AddComponentParameter(2, "Class", "p-2");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<MudCardHeader>(4);
                card.AddAttribute(5, "CardHeaderContent", (RenderFragment)(header =>
                {
                    header.OpenComponent<MudText>(6);
                    header.AddComponentParameter(7, "Typo", Typo.h6);
                    header.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(9, "App Information")));
                    header.CloseComponent();
                }));
                card.CloseComponent();

                card.OpenComponent<MudCardContent>(10);
                card.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<MudGrid>(12);
                    content.AddComponentParameter(13, "Spacing", 1);
                    content.AddComponentParameter(14, "Class", "p-3");
                    content.AddAttribute(15, "ChildContent", (RenderFragment)RenderInfoRows);
                    content.CloseComponent();
                }));
                card.CloseComponent();

                card.OpenComponent<MudCardActions>(16);
                card.AddComponentParameter(17, "Class", "px-3 py-1");
                card.AddAttribute(18, "ChildContent", (RenderFragment)RenderActions);
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Nine fixed rows with a 4/8 label/value split come first. The sections that follow depend
        /// on the build flag, the connection pool and the sync date.
        /// </summary>
        void RenderInfoRows(RenderTreeBuilder grid)
        {
            RenderInfoRow(grid, 0, "Start Time", adminState.StartTime, 4, 8);
            RenderInfoRow(grid, 1, "Current Version", adminState.CurrentVersion, 4, 8);
            RenderInfoRow(grid, 2, "Free Space", adminState.ReminingSpace, 4, 8);
            RenderInfoRow(grid, 3, "Threads", adminState.TotalThreades, 4, 8);
            RenderInfoRow(grid, 4, "Feed (Price/Trade) Speed", adminState.LastSpeedCounter, 4, 8, "/s");
            RenderInfoRow(grid, 5, "Feed (Orderbook) Speed", adminState.CurrentOrderbookCounter, 4, 8, "/s");
            RenderInfoRow(grid, 6, "Worker Info", adminState.WorkerInfo, 4, 8);
            RenderInfoRow(grid, 7, "Worker Entry", adminState.LastWorker, 4, 8);
            RenderInfoRow(grid, 8, "SubWorker", adminState.SubWorker, 4, 8);

            // While a build is running and no restart is in progress, this panel shows the build
            // message with an indeterminate bar. The return also hides the connection and sync
            // sections until the flag clears.
            if (adminState.BuildApp && !isBusy)
            {
                grid.OpenComponent<MudItem>(9);
                grid.AddComponentParameter(10, "xs", 12);
                grid.AddAttribute(11, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudPaper>(12);
                    item.AddComponentParameter(13, "Height", "180");
                    item.AddComponentParameter(14, "Class", "pt-2");
                    item.AddAttribute(15, "ChildContent", (RenderFragment)(paper =>
                    {
                        paper.OpenComponent<MudText>(16);
                        paper.AddComponentParameter(17, "Class", "my-auto w-100");
                        paper.AddComponentParameter(18, "Style", "height:50px;text-overflow:ellipsis;overflow:hidden;font-size:12px");
                        paper.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(20, adminState.BuildMessage)));
                        paper.CloseComponent();
                        paper.OpenComponent<MudProgressLinear>(21);
                        paper.AddComponentParameter(22, "Color", Color.Primary);
                        paper.AddComponentParameter(23, "Indeterminate", true);
                        paper.CloseComponent();
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
                return;
            }

            // A null or empty pool adds neither the divider nor any rows.
            if (adminState.ConnectionPool != null && adminState.ConnectionPool.Count > 0)
            {
                RenderDivider(grid, 24);

                foreach (var conn in adminState.ConnectionPool)
                {
                    // Each pool entry becomes a 3/9 row labelled by its key. Every entry opens its
                    // region with the same sequence 25, the usual way a loop repeats one sequence
                    // number.
                    RenderInfoRow(grid, 25, conn.Key, conn.Value, 3, 9);
                }
            }

            // The sync section appears only when LastSyncUpdate, taken as stored, falls on the
            // current UTC calendar date. A sync at 23:59 on the previous UTC day is hidden.
            if (adminState.LastSyncUpdate.Date == DateTime.UtcNow.Date)
            {
                RenderDivider(grid, 26);
                RenderInfoRow(grid, 27, "Last Sync", adminState.LastSyncUpdate, 3, 9);
                RenderInfoRow(grid, 28, "Local Changes", adminState.TotalLocalChange, 3, 9);
                RenderInfoRow(grid, 29, "Remote Changes", adminState.TotalRemoteChange, 3, 9);
                RenderInfoRow(grid, 30, "Local Conflict", adminState.TotalLocalConflict, 3, 9);
                RenderInfoRow(grid, 31, "Remote Conflict", adminState.TotalRemoteConflict, 3, 9);
                RenderInfoRow(grid, 32, "Max Sync Duration", adminState.MaxDuration, 3, 9);
            }
        }

        /// <summary>
        /// Emits a label cell and a value cell whose widths the callers always pick to sum to 12
        /// (4+8 or 3+9). Any suffix is appended right after the value, so 120 with "/s" shows as
        /// "120/s".
        /// </summary>
        void RenderInfoRow(RenderTreeBuilder builder, int sequence, string label, object value, int labelWidth, int valueWidth, string suffix = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudItem>(0);
            builder.AddComponentParameter(1, "xs", labelWidth);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(item => item.AddContent(3, label)));
            builder.CloseComponent();
            builder.OpenComponent<MudItem>(4);
            builder.AddComponentParameter(5, "xs", valueWidth);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(item =>
            {
                item.AddContent(7, value);
                // When suffix is null, frame 8 is left out and only the value is written.
                if (suffix != null)
                {
                    item.AddContent(8, suffix);
                }
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// A full-width grid item holding a horizontal divider, wrapped in its own region so
        /// callers choose only the outer sequence number.
        /// </summary>
        void RenderDivider(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudItem>(0);
            builder.AddComponentParameter(1, "xs", 12);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudDivider>(3);
                item.AddComponentParameter(4, "Class", "my-2");
                item.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        void RenderActions(RenderTreeBuilder builder)
        {
            // During a restart both buttons are replaced by the progress bar.
            if (isBusy)
            {
                builder.OpenComponent<MudProgressLinear>(0);
                builder.AddComponentParameter(1, "Indeterminate", true);
                builder.AddComponentParameter(2, "Color", Color.Primary);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<MudButton>(3);
            builder.AddComponentParameter(4, "Color", Color.Warning);
            builder.AddComponentParameter(5, "Variant", Variant.Text);
            // The disabled state follows adminState.BuildApp, which BuildApp sets locally and each
            // successful poll overwrites with the value fetched from the engine.
            builder.AddComponentParameter(6, "Disabled", adminState.BuildApp);
            // Passing this as the receiver makes the component re-render once the handler returns.
            // Because BuildApp returns at its first await, the BuildApp flag it set just before is
            // already shown.
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BuildApp));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(button => button.AddContent(9, "Build")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(10);
            builder.AddComponentParameter(11, "Color", Color.Error);
            builder.AddComponentParameter(12, "Variant", Variant.Text);
            builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RestartAll));
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(button => button.AddContent(15, "Restart All")));
            builder.CloseComponent();
        }

        /// <summary>
        /// The line handler exists before the first render, so it is ready when OnAfterRender
        /// passes it to the chart.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            _cpuLine = new ChartHandler()
            {
                DisplayName = "CPU",
                Color = MudBlazor.Colors.Cyan.Accent1
            };
        }

        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);

            if (firstRender)
            {
                // Runs only after the first render, once the chart reference has been captured. It
                // waits one second and then adds the CPU line. ProgressHandler is started
                // afterwards without being awaited and keeps running until disposal.
                await Task.Delay(1000);
                await _tradeView.CreateLine(_cpuLine);

                // Main thread
                ProgressHandler();
            }
        }

        /// <summary>
        /// Restart the lanrafen server after the user confirms
        /// </summary>
        async void RestartAll()
        {
            // With noText and cancelText null, the box offers only OK. Only a true result, from
            // pressing OK, goes on to restart.
            var res = await _dialog.ShowMessageBox(
                    title: "Restart!!!",
                    message: "Are you sure you want to stop all nodes and and restart?",
                    noText: null,
                    cancelText: null,
                    yesText: "OK"
                );

            if (res.HasValue && res.Value == true)
            {
                // BuildApp is cleared so the build panel disappears. The explicit re-render shows
                // the progress bar before the possibly long Restart call starts.
                isBusy = true;
                adminState.BuildApp = false;
                await InvokeAsync(StateHasChanged);

                await _admin.Restart();

                // No re-render follows here; the buttons return when the polling loop's next
                // successful fetch calls StateHasChanged.
                isBusy = false;
            }
        }

        async void BuildApp()
        {
            // When the engine does not implement IAdminServerEngine, the click does nothing.
            if (_admin is IAdminServerEngine i)
            {
                // Set before the await, so the re-render triggered by the click shows the build
                // panel and disables the Build button while Build runs.
                adminState.BuildApp = true;

                var resp = await i.Build();

                adminState.BuildApp = false;
                await InvokeAsync(StateHasChanged);

                // The build output is HTML-encoded, so it appears as literal text inside a
                // scrollable 300px box instead of being read as markup by MarkupString.
                var message = (MarkupString)($"<div class='overflow-auto' style='height:300px'>{System.Net.WebUtility.HtmlEncode(resp.Data)}</div>");

                await _dialog.ShowMessageBox(
                    title: "Build Complete",
                    markupMessage: message,
                    noText: null,
                    cancelText: null,
                    yesText: "OK"
                );
            }
        }

        /// <summary>
        /// The main render for progress update
        /// </summary>
        async void ProgressHandler()
        {
            // The loop checks _disposed only once per cycle, so after Dispose it can still finish
            // the current fetch and its three-second wait.
            while (!_disposed)
            {
                if (!isBusy)
                {
                    // Skipped during a restart, so the engine is not polled while Restart is
                    // awaited.
                    var resp = await _admin.GetAdminState();

                    // A failed response leaves the previous adminState and chart data in place
                    // until a later poll succeeds.
                    if (resp.Success)
                    {
                        adminState = resp.Data;
                        await InvokeAsync(StateHasChanged);

                        // Called after the re-render, so the chart reference captured during
                        // rendering is used. The data goes to the line registered under the
                        // handler's DisplayName.
                        await _tradeView.SetData(_cpuLine.DisplayName, adminState.ChartContents);
                    }
                }

                // The three-second wait runs after every cycle, busy or not, which keeps polling
                // at no more than one fetch every three seconds plus the fetch time.
                await Task.Delay(3000);
            }
        }

        public void Dispose()
        {
            // Disposal only raises the flag; the running loop sees it at its next check and exits.
            _disposed = true;
        }
    }
}
