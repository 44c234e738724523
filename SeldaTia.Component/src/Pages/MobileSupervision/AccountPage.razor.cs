/*
 * Shows a mobile summary of one trading account: a header card with an account picker, balance
 * figures and two percentage gauges; a virtualized list of the account's open positions; and a
 * grid of raw account metrics. Account data lives in the injected shared cache and only changes
 * inside UpdateUI. UpdateUI refetches the account list from the source engine when the cache is
 * empty or old, then refreshes just the selected account if the engine streams updates, and then
 * requests a re-render. Every displayed figure is a computed property recalculated on each access
 * from the cache and the selected-account key, so nothing is stored between renders apart from
 * that key and the refresh timestamp.
 */
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.MobileSupervision.Services;
using SeldaTia.Component.Pages.Shared;
using Lanrafen.Model.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web.Virtualization;

namespace SeldaTia.Component.Pages.MobileSupervision
{
    [Layout(typeof(MobileLayout))]
    [Route("/mobile/account")]
    public class AccountPage : MobilePage
    {
        /// <summary>
        /// Shared account cache; this page reads Accounts and LastAccountSyncUtc and replaces
        /// single entries in Accounts during refresh.
        /// </summary>
        [Inject]
        private CacheState Cache { get; set; } = null!;

        /// <summary>
        /// Supplies the account list; when it also implements IStreamSourceEngine, it is used to
        /// refresh the selected account individually.
        /// </summary>
        [Inject]
        private ISourceEngine SourceEngine { get; set; } = null!;

        /// <summary>
        /// Starts at MinValue so the first UpdateUI call always passes the one-second throttle.
        /// </summary>
        private DateTime _lastRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Holds the "SourceName:AccountNumber" key of the chosen account; empty means no
        /// selection, and SelectedAccount is then null.
        /// </summary>
        private string _selectedAccountKey = string.Empty;

        /// <summary>
        /// Rebuilt on every access: null entries are dropped, and the rest are sorted
        /// case-insensitively by source, then by account number, so Accounts[0] and the picker
        /// order are stable between renders.
        /// </summary>
        private List<Account> Accounts => Cache.Accounts
            .Where(x => x != null)
            .OrderBy(x => x.SourceName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.AccountNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();

        /// <summary>
        /// Matched case-insensitively against the rebuilt list, so an account the cache has lost
        /// yields null instead of a stale object.
        /// </summary>
        private Account? SelectedAccount => Accounts.FirstOrDefault(x => GetAccountKey(x).Equals(_selectedAccountKey, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Zero-quantity positions are dropped, and the rest are sorted by absolute market value,
        /// largest first; for example, values -5000 and 3000 list the -5000 position first, and
        /// ties are ordered by symbol.
        /// </summary>
        private List<PositionData> SelectedPositions =>
            (SelectedAccount?.Positions ?? new List<PositionData>())
            .Where(x => x != null && Math.Abs(x.Quantity) > 0)
            .OrderByDescending(x => Math.Abs(x.MarketValue))
            .ThenBy(x => x.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();

        /// <summary>
        /// Each of these resolves to a single Account property through the keyword table in
        /// ResolveInfoValueOptional and falls back to 0 when there is no account.
        /// </summary>
        private double Equity => ResolveInfoValue(SelectedAccount, "equity", "net value", "balance");
        private double AvailableBalance => ResolveInfoValue(SelectedAccount, "available", "free", "cash");
        /// <summary>
        /// Summed from the selected positions' absolute market values, not read from the account's
        /// own GrossExposure field, so long and short positions both add to it.
        /// </summary>
        private double GrossExposure => SelectedPositions.Sum(x => Math.Abs(x.MarketValue));
        private double MarginUsagePct => ResolveMarginUsagePct();
        private double RiskUtilizationPct => ResolveRiskUtilizationPct();
        private string SelectedVenueLabel => SelectedAccount == null ? "No venue selected" : $"{SelectedAccount.SourceName} {SelectedAccount.AccountNumber}";
        private string SessionStatusLabel => ResolveSessionStatusLabel();
        private MudBlazor.Color SessionStatusColor => ResolveSessionStatusColor();

        /// <summary>
        /// Each card helper opens its own region, so the sequence numbers inside the helpers cannot
        /// clash with the ones used here.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "algo-mobile-page");
            builder.OpenComponent<MudBlazor.MudStack>(2);
            builder.AddComponentParameter(3, "Spacing", 2);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
            {
                BuildSummaryCard(stack);
                BuildPositionsCard(stack);
                BuildMetricsCard(stack);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// The region numbers 10, 20 and 30 keep the three cards apart in the diff even when a
        /// card's content changes shape.
        /// </summary>
        private void BuildSummaryCard(RenderTreeBuilder builder)
        {
            AddCard(builder, 10,
                header =>
                {
                    AddText(header, 0, MudBlazor.Typo.subtitle1, null, "Account");
                    AddText(header, 1, MudBlazor.Typo.caption, "dashboard-subtle", SelectedVenueLabel);
                },
                actions =>
                {
                    actions.OpenComponent<MudBlazor.MudChip<string>>(0);
                    actions.AddComponentParameter(1, "Size", MudBlazor.Size.Small);
                    actions.AddComponentParameter(2, "Color", SessionStatusColor);
                    actions.AddComponentParameter(3, "Variant", MudBlazor.Variant.Filled);
                    actions.AddAttribute(4, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, SessionStatusLabel)));
                    actions.CloseComponent();
                },
                content =>
                {
                    content.OpenComponent<MudBlazor.MudGrid>(0);
                    content.AddComponentParameter(1, "Spacing", 1);
                    content.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
                    {
                        grid.OpenComponent<MudBlazor.MudItem>(0);
                        grid.AddComponentParameter(1, "xs", 12);
                        grid.AddAttribute(2, "ChildContent", (RenderFragment)BuildAccountSelect);
                        grid.CloseComponent();

                        AddStatItem(grid, 3, "Equity", Equity.ToString("N0"));
                        AddStatItem(grid, 4, "Available", AvailableBalance.ToString("N0"));
                        AddStatItem(grid, 5, "Gross Exposure", GrossExposure.ToString("N0"));
                        AddStatItem(grid, 6, "Open Positions", SelectedPositions.Count.ToString());

                        // The gauges turn to warning colour at 60% margin usage and at 70% risk
                        // utilization.
                        AddGaugeItem(grid, 7, "Margin Usage", MarginUsagePct,
                            MarginUsagePct < 60 ? MudBlazor.Color.Success : MudBlazor.Color.Warning);
                        AddGaugeItem(grid, 8, "Risk Utilization", RiskUtilizationPct,
                            RiskUtilizationPct < 70 ? MudBlazor.Color.Info : MudBlazor.Color.Warning);
                    }));
                    content.CloseComponent();
                });
        }

        /// <summary>
        /// The select's value is the account key; choosing an item only stores that key through
        /// OnAccountChanged.
        /// </summary>
        private void BuildAccountSelect(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudBlazor.MudSelect<string>>(0);
            builder.AddComponentParameter(1, "Label", "Account");
            builder.AddComponentParameter(2, "Value", _selectedAccountKey);
            builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, OnAccountChanged));
            builder.AddComponentParameter(4, "Margin", MudBlazor.Margin.Dense);
            builder.AddComponentParameter(5, "Variant", MudBlazor.Variant.Outlined);
            // Disabled while the cache holds no accounts, because there is nothing to choose.
            builder.AddComponentParameter(6, "Disabled", Accounts.Count == 0);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var account in Accounts)
                {
                    items.OpenComponent<MudBlazor.MudSelectItem<string>>(0);
                    items.AddComponentParameter(1, "Value", GetAccountKey(account));
                    items.AddAttribute(2, "ChildContent", (RenderFragment)(item => item.AddContent(0, GetAccountLabel(account))));
                    items.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        private void BuildPositionsCard(RenderTreeBuilder builder)
        {
            AddCard(builder, 20,
                header => AddText(header, 0, MudBlazor.Typo.subtitle1, null, "Positions"),
                actions =>
                {
                    actions.OpenComponent<MudBlazor.MudBadge>(0);
                    actions.AddComponentParameter(1, "Color", MudBlazor.Color.Info);
                    actions.AddComponentParameter(2, "Content", (object)SelectedPositions.Count);
                    actions.CloseComponent();
                },
                content =>
                {
                    // Captured once, so the empty check and the Virtualize items use the same list
                    // and the sort runs only once here.
                    var positions = SelectedPositions;
                    if (positions.Count == 0)
                    {
                        AddText(content, 0, MudBlazor.Typo.caption, "dashboard-subtle", "No open positions on selected account.");
                        return;
                    }

                    content.OpenElement(1, "div");
                    content.AddAttribute(2, "class", "mobile-virtual-list");
                    content.OpenComponent<Virtualize<PositionData>>(3);
                    // The cast matches the ICollection type that Virtualize expects for Items;
                    // ItemSize 104 is the estimated row height in pixels that it uses to size the
                    // scroll space.
                    content.AddComponentParameter(4, "Items", (ICollection<PositionData>)positions);
                    content.AddComponentParameter(5, "ItemSize", 104f);
                    content.AddAttribute(6, "ChildContent", (RenderFragment<PositionData>)(position => row => BuildPositionRow(row, position)));
                    content.CloseComponent();
                    content.CloseElement();
                });
        }

        /// <summary>
        /// Static and driven only by the position passed in, so Virtualize can render any row on
        /// demand.
        /// </summary>
        private static void BuildPositionRow(RenderTreeBuilder builder, PositionData position)
        {
            builder.OpenComponent<MudBlazor.MudPaper>(0);
            builder.AddComponentParameter(1, "Outlined", true);
            builder.AddComponentParameter(2, "Class", "mb-1 pa-2 dashboard-row");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
            {
                AddSpreadRow(paper, 0, row =>
                {
                    AddText(row, 0, MudBlazor.Typo.body2, "mono", GetPositionSymbol(position));

                    // The side comes from the sign of the quantity, so the chip colour follows the
                    // actual holding; anything other than Buy is shown in the error colour.
                    var side = GetPositionSide(position);
                    row.OpenComponent<MudBlazor.MudChip<string>>(1);
                    row.AddComponentParameter(2, "Size", MudBlazor.Size.Small);
                    row.AddComponentParameter(3, "Variant", MudBlazor.Variant.Outlined);
                    row.AddComponentParameter(4, "Color", side == Side.Buy ? MudBlazor.Color.Success : MudBlazor.Color.Error);
                    row.AddAttribute(5, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, side.ToString())));
                    row.CloseComponent();
                });

                AddSpreadRow(paper, 1, row =>
                {
                    AddText(row, 0, MudBlazor.Typo.caption, "dashboard-subtle mono", "Qty " + position.Quantity.ToString("N3"));
                    AddText(row, 1, MudBlazor.Typo.caption, "dashboard-subtle mono", "MV " + position.MarketValue.ToString("N0"));
                });

                AddSpreadRow(paper, 2, row =>
                {
                    AddText(row, 0, MudBlazor.Typo.caption, "dashboard-subtle mono", "Entry " + position.EntryPrice.ToString("N4"));
                    AddText(row, 1, MudBlazor.Typo.caption, "dashboard-subtle mono", "MM " + position.MaintainanceMargin.ToString("N2"));
                });

                AddSpreadRow(paper, 3, row =>
                {
                    AddText(row, 0, MudBlazor.Typo.caption, "dashboard-subtle mono", "Funding " + position.FundingPayment.ToString("N2"));
                    AddText(row, 1, MudBlazor.Typo.caption, "mono", "U-PnL " + position.UnrealizedPNL.ToString("N2"),
                        position.UnrealizedPNL >= 0 ? MudBlazor.Color.Success : MudBlazor.Color.Error);
                });
            }));
            // The composite key lets the diff keep each row's component when the list reorders as
            // market values change.
            builder.SetKey(GetPositionKey(position));
            builder.CloseComponent();
        }

        private void BuildMetricsCard(RenderTreeBuilder builder)
        {
            AddCard(builder, 30,
                header => AddText(header, 0, MudBlazor.Typo.subtitle1, null, "Account Metrics"),
                null,
                content =>
                {
                    // GetAccountMetrics returns either nothing or its fixed set of eight entries,
                    // so the empty text appears only when no account is selected, and Take(12)
                    // never trims.
                    var metrics = GetAccountMetrics(SelectedAccount);
                    if (metrics.Count == 0)
                    {
                        AddText(content, 0, MudBlazor.Typo.caption, "dashboard-subtle", "No metrics available.");
                        return;
                    }

                    content.OpenComponent<MudBlazor.MudGrid>(1);
                    content.AddComponentParameter(2, "Spacing", 1);
                    content.AddAttribute(3, "ChildContent", (RenderFragment)(grid =>
                    {
                        foreach (var metric in metrics.Take(12))
                        {
                            grid.OpenComponent<MudBlazor.MudItem>(0);
                            grid.AddComponentParameter(1, "xs", 6);
                            grid.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
                            {
                                item.OpenComponent<MudBlazor.MudPaper>(0);
                                item.AddComponentParameter(1, "Outlined", true);
                                item.AddComponentParameter(2, "Class", "kpi-tile pa-2");
                                item.AddAttribute(3, "ChildContent", (RenderFragment)(tile =>
                                {
                                    AddText(tile, 0, MudBlazor.Typo.caption, "dashboard-subtle", metric.Key);
                                    AddText(tile, 1, MudBlazor.Typo.caption, "mono", metric.Value.ToString("N2"));
                                }));
                                item.CloseComponent();
                            }));
                            grid.CloseComponent();
                        }
                    }));
                    content.CloseComponent();
                });
        }

        /// <summary>
        /// Wraps the card in a region at the caller's sequence, so every card can use the same
        /// inner numbers; the header actions slot is left out entirely when null.
        /// </summary>
        private static void AddCard(RenderTreeBuilder builder, int sequence, RenderFragment headerContent, RenderFragment? headerActions, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudBlazor.MudCard>(0);
            builder.AddComponentParameter(1, "Class", "algo-mobile-card glass-card");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<MudBlazor.MudCardHeader>(0);
                card.AddAttribute(1, "CardHeaderContent", headerContent);
                if (headerActions != null)
                    card.AddAttribute(2, "CardHeaderActions", headerActions);
                card.CloseComponent();

                card.OpenComponent<MudBlazor.MudCardContent>(3);
                card.AddComponentParameter(4, "Class", "pt-0");
                card.AddAttribute(5, "ChildContent", content);
                card.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Half-width grid tile showing a caption label over a monospace value.
        /// </summary>
        private static void AddStatItem(RenderTreeBuilder builder, int sequence, string label, string value)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudBlazor.MudItem>(0);
            builder.AddComponentParameter(1, "xs", 6);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
            {
                AddText(item, 0, MudBlazor.Typo.caption, "dashboard-subtle", label);
                AddText(item, 1, MudBlazor.Typo.body2, "mono", value);
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Full-width tile; the percent is expected to lie in 0..100 already, as the Resolve*Pct
        /// methods clamp it.
        /// </summary>
        private static void AddGaugeItem(RenderTreeBuilder builder, int sequence, string label, double percent, MudBlazor.Color color)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudBlazor.MudItem>(0);
            builder.AddComponentParameter(1, "xs", 12);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
            {
                AddText(item, 0, MudBlazor.Typo.caption, "dashboard-subtle", label);

                item.OpenComponent<MudBlazor.MudProgressLinear>(1);
                item.AddComponentParameter(2, "Value", percent);
                item.AddComponentParameter(3, "Rounded", true);
                item.AddComponentParameter(4, "Color", color);
                item.AddComponentParameter(5, "Class", "mt-1");
                item.CloseComponent();

                AddText(item, 6, MudBlazor.Typo.caption, "mono", percent.ToString("N1") + "%");
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Horizontal row that pushes its first and last children to opposite edges.
        /// </summary>
        private static void AddSpreadRow(RenderTreeBuilder builder, int sequence, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudBlazor.MudStack>(0);
            builder.AddComponentParameter(1, "Row", true);
            builder.AddComponentParameter(2, "AlignItems", MudBlazor.AlignItems.Center);
            builder.AddComponentParameter(3, "Justify", MudBlazor.Justify.SpaceBetween);
            builder.AddAttribute(4, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Class and Color are added only when supplied, so MudText keeps its own defaults
        /// otherwise.
        /// </summary>
        private static void AddText(RenderTreeBuilder builder, int sequence, MudBlazor.Typo typo, string? cssClass, string? text, MudBlazor.Color? color = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudBlazor.MudText>(0);
            builder.AddComponentParameter(1, "Typo", typo);
            if (cssClass != null)
                builder.AddComponentParameter(2, "Class", cssClass);
            if (color.HasValue)
                builder.AddComponentParameter(3, "Color", color.Value);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        public override async Task UpdateUI()
        {
            // Calls that arrive less than a second after the previous accepted refresh are
            // dropped, so frequent ticks do not hit the engine or re-render each time.
            if ((DateTime.UtcNow - _lastRefreshUtc).TotalSeconds < 1)
                return;

            // Stamped before the awaits, so calls that come in while this refresh is still running
            // are throttled as well.
            _lastRefreshUtc = DateTime.UtcNow;

            // The order matters: the list refresh fixes which account is selected before the
            // single-account refresh uses it.
            await RefreshAccountsAsync();
            await RefreshSelectedAccountAsync();
            // InvokeAsync runs StateHasChanged on the component's dispatcher, since UpdateUI may
            // be called from outside the render context.
            await InvokeAsync(StateHasChanged);

            await base.UpdateUI();
        }

        private async Task RefreshAccountsAsync()
        {
            // Refetches when the cache is empty or the last sync is over 10 seconds old; on
            // failure or null data the cached list is kept as it was.
            if (Cache.Accounts.Count == 0 || (DateTime.UtcNow - Cache.LastAccountSyncUtc).TotalSeconds > 10)
            {
                var result = await SourceEngine.GetAccounts(string.Empty);
                if (result.Success && result.Data != null)
                    Cache.SetAccounts(result.Data);
            }

            // Runs even when nothing was fetched, so a selection lost to a cache change elsewhere
            // is still repaired.
            EnsureSelectedAccount();
        }

        private async Task RefreshSelectedAccountAsync()
        {
            // Only streaming engines can refresh a single account; with any other engine, this
            // step does nothing.
            if (SelectedAccount == null || SourceEngine is not IStreamSourceEngine streamEngine)
                return;

            var updated = await streamEngine.GetUpdatedAccountInfo(SelectedAccount);
            if (updated == null)
                return;

            var key = GetAccountKey(updated);
            // Replaces the cached entry that has the same key (case-insensitive), or appends the
            // account if the cache has none, so the selection keeps pointing at the new object.
            var index = Cache.Accounts.FindIndex(x => GetAccountKey(x).Equals(key, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                Cache.Accounts[index] = updated;
            else
                Cache.Accounts.Add(updated);
        }

        /// <summary>
        /// Keeps the current selection while its key still exists; otherwise picks the first
        /// account flagged IsDefault, or else the first in sorted order, or clears the key when
        /// there are no accounts.
        /// </summary>
        private void EnsureSelectedAccount()
        {
            if (Accounts.Count == 0)
            {
                _selectedAccountKey = string.Empty;
                return;
            }

            if (!string.IsNullOrWhiteSpace(_selectedAccountKey) && Accounts.Any(x => GetAccountKey(x).Equals(_selectedAccountKey, StringComparison.OrdinalIgnoreCase)))
                return;

            var defaultAccount = Accounts.FirstOrDefault(x => x.IsDefault) ?? Accounts[0];
            _selectedAccountKey = GetAccountKey(defaultAccount);
        }

        /// <summary>
        /// Only stores the key; a null becomes empty, and the next EnsureSelectedAccount then picks
        /// the default again.
        /// </summary>
        private Task OnAccountChanged(string accountKey)
        {
            _selectedAccountKey = accountKey ?? string.Empty;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only a positive reported value is used, and only while equity is positive. For other
        /// sources it is read as an amount: margin 2500 against equity 10000 gives 25%. Otherwise
        /// the method falls back to the positions' summed absolute maintenance margin over equity,
        /// so 1200 over 10000 gives 12%, clamped to 0..100.
        /// </summary>
        private double ResolveMarginUsagePct()
        {
            var ratioValue = ResolveInfoValueOptional(SelectedAccount, "margin usage", "margin %", "used margin");
            // The used margin is an amount, but Lighter reports it as a ratio.
            if (ratioValue is > 0 && Equity > 0)
                return string.Equals(SelectedAccount?.SourceName, "Lighter", StringComparison.InvariantCultureIgnoreCase)
                    ? NormalizePercent(ratioValue.Value)
                    : Math.Clamp(ratioValue.Value / Equity * 100.0, 0, 100);

            if (Equity <= 0)
                return 0;

            return Math.Clamp((SelectedPositions.Sum(x => Math.Abs(x.MaintainanceMargin)) / Equity) * 100.0, 0, 100);
        }

        /// <summary>
        /// A reported margin ratio is used as is (after NormalizePercent), even when it is zero.
        /// Only with no account does it fall back to gross exposure over equity; for example, 15000
        /// over 10000 clamps to 100%.
        /// </summary>
        private double ResolveRiskUtilizationPct()
        {
            var riskValue = ResolveInfoValueOptional(SelectedAccount, "risk utilization", "risk %", "utilization");
            if (riskValue.HasValue)
                return NormalizePercent(riskValue.Value);

            if (Equity <= 0)
                return 0;

            return Math.Clamp((GrossExposure / Equity) * 100.0, 0, 100);
        }

        /// <summary>
        /// Age is measured against UtcNow, so LastUpdate is read as UTC: up to 15 s is Live, up to
        /// 60 s is Stale, and older is Delayed. MinValue means the account has never been updated.
        /// </summary>
        private string ResolveSessionStatusLabel()
        {
            if (SelectedAccount == null)
                return "No Account";

            if (SelectedAccount.LastUpdate == DateTime.MinValue)
                return "Init";

            var age = DateTime.UtcNow - SelectedAccount.LastUpdate;
            if (age.TotalSeconds <= 15)
                return "Live";
            if (age.TotalSeconds <= 60)
                return "Stale";
            return "Delayed";
        }

        /// <summary>
        /// Recomputes the label instead of caching it, so the colour always matches the label shown
        /// in the same render.
        /// </summary>
        private MudBlazor.Color ResolveSessionStatusColor()
        {
            return ResolveSessionStatusLabel() switch
            {
                "Live" => MudBlazor.Color.Success,
                "Stale" => MudBlazor.Color.Warning,
                "Delayed" => MudBlazor.Color.Error,
                "Init" => MudBlazor.Color.Info,
                _ => MudBlazor.Color.Default,
            };
        }

        private static double ResolveInfoValue(Account? account, params string[] keys)
        {
            return ResolveInfoValueOptional(account, keys) ?? 0;
        }

        /// <summary>
        /// Keys are checked in order, and the first key that contains one of the listed fragments
        /// returns its mapped Account property. For example, "risk utilization" contains "risk" and
        /// returns MarginRatio, and "available" returns Collateral. A key that matches nothing,
        /// such as "margin %", is skipped.
        /// </summary>
        private static double? ResolveInfoValueOptional(Account? account, params string[] keys)
        {
            if (account == null || keys == null || keys.Length == 0)
                return null;

            foreach (var key in keys)
            {
                var normalized = key.ToLower();

                // Rules are tested top to bottom within a key, so a key containing both "margin
                // usage" and "risk" resolves to Margin.
                if (normalized.Contains("equity") || normalized.Contains("balance") || normalized.Contains("net value"))
                    return account.Equity;
                if (normalized.Contains("available") || normalized.Contains("free") || normalized.Contains("cash"))
                    return account.Collateral;
                if (normalized.Contains("margin usage") || normalized.Contains("used margin"))
                    return account.Margin;
                if (normalized.Contains("risk") || normalized.Contains("utilization"))
                    return account.MarginRatio;
                if (normalized.Contains("exposure"))
                    return account.NetExposure;
                if (normalized.Contains("gross"))
                    return account.GrossExposure;
                if (normalized.Contains("pnl") || normalized.Contains("upnl"))
                    return account.UPnL;
            }

            return null;
        }

        /// <summary>
        /// Fixed display order; the labels are shown as they are, and the values are formatted with
        /// two decimals.
        /// </summary>
        private List<(string Key, double Value)> GetAccountMetrics(Account? account)
        {
            if (account == null)
                return new();

            return new List<(string Key, double Value)>
            {
                ("Collateral", account.Collateral),
                ("Equity", account.Equity),
                ("Margin", account.Margin),
                ("UPnL", account.UPnL),
                ("PnL Today", account.PnLToday),
                ("Margin Ratio", account.MarginRatio),
                ("Net Exposure", account.NetExposure),
                ("Gross Exposure", account.GrossExposure),
            };
        }

        /// <summary>
        /// Treats values up to 1 as fractions and anything larger as already a percentage: 0.42
        /// gives 42, 1 gives 100, 57 stays 57, 150 clamps to 100, and -3 gives 0.
        /// </summary>
        private static double NormalizePercent(double value)
        {
            if (value < 0)
                return 0;
            if (value <= 1)
                return Math.Clamp(value * 100.0, 0, 100);
            return Math.Clamp(value, 0, 100);
        }

        /// <summary>
        /// The sign of the quantity wins; the stored Side is used only when the quantity is exactly
        /// zero.
        /// </summary>
        private static Side GetPositionSide(PositionData? position)
        {
            if (position == null)
                return Side.Undefined;
            if (position.Quantity > 0)
                return Side.Buy;
            if (position.Quantity < 0)
                return Side.Sell;
            return position.Side;
        }

        /// <summary>
        /// Falls back to Identifier, then to "Unknown", when the symbol is blank.
        /// </summary>
        private static string GetPositionSymbol(PositionData? position)
        {
            return string.IsNullOrWhiteSpace(position?.Symbol) ? position?.Identifier ?? "Unknown" : position.Symbol;
        }

        /// <summary>
        /// Combines source, account, identifier, symbol and strategy id, so the same symbol held
        /// under different strategies gets separate rows.
        /// </summary>
        private static string GetPositionKey(PositionData position)
        {
            return $"{position.SourceName}|{position.AccountNo}|{position.Identifier}|{position.Symbol}|{position.StrategyId}";
        }

        /// <summary>
        /// Key format used for selection and cache matching; every comparison of it in this page
        /// ignores case.
        /// </summary>
        private static string GetAccountKey(Account account)
        {
            return $"{account.SourceName}:{account.AccountNumber}";
        }

        /// <summary>
        /// Leaves out a blank source name, so the label never starts with a space.
        /// </summary>
        private static string GetAccountLabel(Account? account)
        {
            if (account == null)
                return "Unknown";

            return string.IsNullOrWhiteSpace(account.SourceName)
                ? account.AccountNumber
                : $"{account.SourceName} {account.AccountNumber}";
        }
    }
}
