/*
 * Draws an account summary strip straight through RenderTreeBuilder, with no markup template. It
 * has three parts: a risk-capacity panel with a utilization bar and state badge, an exposure
 * panel, and a row of key figures. The exposure panel uses notional mode when the source is
 * "Nordnet" and beta mode otherwise. Every shown value is a computed property that rereads Account
 * on each access, so nothing is cached between renders. Update replaces Account and asks for a
 * rerender. Nothing is drawn while Account is null.
 */
using Lanrafen.Model.App;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SeldaTia.Component.Pages.DockApp.Accounts
{
    public class AccountsDataComponent : ComponentBase
    {
        /// <summary>
        /// Unknown is used when no utilization can be derived. The other states match the
        /// computeState bands, which start at 30%, 60%, 80% and 90%.
        /// </summary>
        private enum RiskState
        {
            Unknown,
            Safe,
            Active,
            Tight,
            Block,
            Critical
        }

        private readonly struct MetricData
        {
            public MetricData(double value, string style)
            {
                Value = value;
                Style = style;
            }

            public double Value { get; }
            public string Style { get; }
        }

        /// <summary>
        /// GetBetaExposure fills this with a signed net value and absolute long and short values.
        /// </summary>
        private readonly struct BetaExposure
        {
            public BetaExposure(double betaNet, double betaLong, double betaShort)
            {
                BetaNet = betaNet;
                BetaLong = betaLong;
                BetaShort = betaShort;
            }

            public double BetaNet { get; }
            public double BetaLong { get; }
            public double BetaShort { get; }
        }

        /// <summary>
        /// Long and Short are forced to absolute values and Net is kept signed. For example, (100,
        /// 300, -200) gives Long 300, Short 200 and Gross 500.
        /// </summary>
        private readonly struct NotionalExposure
        {
            public NotionalExposure(double net, double longExposure, double shortExposure)
            {
                Net = net;
                Long = Math.Abs(longExposure);
                Short = Math.Abs(shortExposure);
            }

            public double Net { get; }
            public double Long { get; }
            public double Short { get; }
            public double Gross => Long + Short;
        }

        private const string BetaNetName = "Beta Net";
        private const string BetaLongName = "Beta Long";
        private const string BetaShortName = "Beta Short";

        [Parameter]
        public Lanrafen.Model.Core.Account Account { get; set; }

        /// <summary>
        /// Sequence numbers are fixed literals tied to each source position, so the renderer can
        /// match elements between renders even when the conditional blocks come and go.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Account == null) return;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "rc-strip");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "rc-main");

            // Risk capacity panel
            builder.OpenElement(4, "section");
            builder.AddAttribute(5, "class", "rc-panel");
            builder.AddAttribute(6, "title", BuildMarginTooltip());
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "rc-head");
            builder.AddMarkupContent(9, "<div class=\"rc-title\">RISK CAPACITY</div>");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "rc-meta");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "rc-used");
            builder.AddContent(14, UsedLabel);
            builder.CloseElement();
            builder.OpenElement(15, "span");
            // The badge and the bar fill share one CSS suffix from the state, so their colors stay
            // in step; Unknown maps to "unknown".
            builder.AddAttribute(16, "class", "rc-badge " + computeFillColor(CurrentState));
            builder.AddContent(17, GetRiskStateLabel(CurrentState));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "rc-bar");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "rc-fill " + computeFillColor(CurrentState));
            // With no utilization data the bar is drawn at zero width, not at the clamped default.
            builder.AddAttribute(22, "style", GetWidthStyle(HasUtilization ? UtilizationClamped : 0d));
            builder.CloseElement();
            // The tick positions at 30/60/80/90 match the computeState band edges.
            builder.AddMarkupContent(23,
                "<span class=\"rc-tick rc-t30\"></span>" +
                "<span class=\"rc-tick rc-t60\"></span>" +
                "<span class=\"rc-tick rc-t80\"></span>" +
                "<span class=\"rc-tick rc-t90\"></span>");
            // The marker appears once clamped utilization reaches 0.6.
            if (ShowCriticalMarker)
            {
                builder.AddMarkupContent(24, "<span class=\"rc-critical-marker\"></span>");
                builder.AddMarkupContent(25, "<span class=\"rc-critical-label\">CRITICAL AT 90%</span>");
            }
            builder.CloseElement();

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "rc-sub");
            builder.AddContent(28, CapacityLeftLabel);
            builder.CloseElement();
            builder.CloseElement();

            // Exposure panel
            builder.OpenElement(29, "section");
            builder.AddAttribute(30, "class", "rc-panel");
            builder.AddAttribute(31, "title", BuildExposureTooltip());
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "rc-head");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "rc-title");
            builder.AddContent(36, ExposureTitle);
            builder.CloseElement();
            // The beta multiple is shown in the header only in beta mode.
            if (!UseNotionalExposureMode)
            {
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "rc-meta");
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", GetNetBetaClass());
                builder.AddMarkupContent(41, "β ");
                builder.AddContent(42, FormatSigned(NetBetaMultiple));
                builder.AddContent(43, "x");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "rc-bar beta");
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "rc-fill beta-neutral");
            builder.AddAttribute(48, "style", GetWidthStyle(ExposureLoadClamped));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "rc-beta-meta");
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", GetNetNotionalClass());
            // The net notional label is drawn in both modes. The bias text that follows is added
            // only when it is not "Neutral".
            builder.AddContent(53, NotionalDirectionLabel);
            builder.CloseElement();
            if (UseNotionalExposureMode)
            {
                if (ShowNotionalBias)
                {
                    builder.OpenElement(54, "span");
                    builder.AddAttribute(55, "class", "rc-muted");
                    builder.AddContent(56, NotionalBiasLabel);
                    builder.CloseElement();
                }
            }
            else if (ShowBetaBias)
            {
                builder.OpenElement(57, "span");
                builder.AddAttribute(58, "class", "rc-muted");
                builder.AddContent(59, BetaBiasLabel);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Key figures
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "rc-kpi-row");

            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "rc-kpi-item");
            builder.AddMarkupContent(64, "<span class=\"rc-kpi-label\">Collateral</span>");
            builder.OpenElement(65, "span");
            builder.AddAttribute(66, "class", "rc-kpi-value");
            builder.AddContent(67, FormatNumber(CollateralValue));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "rc-kpi-item");
            builder.AddMarkupContent(70, "<span class=\"rc-kpi-label\">Equity</span>");
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "rc-kpi-value");
            builder.AddContent(73, FormatNumber(EquityValue));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "rc-kpi-item");
            builder.AddMarkupContent(76, "<span class=\"rc-kpi-label\">UPnL</span>");
            builder.OpenElement(77, "span");
            builder.AddAttribute(78, "class", "rc-kpi-value");
            builder.AddAttribute(79, "style", GetPnlStyle(UpnlValue));
            builder.AddContent(80, FormatSignedNumber(UpnlValue));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "rc-kpi-item");
            builder.AddMarkupContent(83, "<span class=\"rc-kpi-label\">PnL Today</span>");
            builder.OpenElement(84, "span");
            builder.AddAttribute(85, "class", "rc-kpi-value");
            builder.AddAttribute(86, "style", GetPnlStyle(PnlTodayValue));
            builder.AddContent(87, FormatSignedNumber(PnlTodayValue));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Can be called from outside the render cycle. InvokeAsync runs StateHasChanged on the
        /// component's dispatcher after Account is replaced.
        /// </summary>
        public async void Update(Lanrafen.Model.Core.Account account)
        {
            Account = account;
            await InvokeAsync(StateHasChanged);
        }

        private double CollateralValue => Account?.Collateral ?? 0;
        private double EquityValue => Account?.Equity ?? 0;
        private double UpnlValue => Account?.UPnL ?? 0;
        /// <summary>
        /// Each access calls GetUtilizationFraction again, so HasUtilization, UtilizationClamped
        /// and CurrentState each recompute it during a render.
        /// </summary>
        private double? UtilizationRaw => GetUtilizationFraction();
        private bool HasUtilization => UtilizationRaw != null;
        /// <summary>
        /// For example, a raw value of 1.3 clamps to 1, which leaves a capacity of 0.
        /// </summary>
        private double UtilizationClamped => clamp(UtilizationRaw ?? 0, 0, 1);
        private double CapacityLeft => 1 - UtilizationClamped;
        private RiskState CurrentState => HasUtilization ? computeState(UtilizationRaw!.Value) : RiskState.Unknown;
        /// <summary>
        /// A raw value above 1 is shown as "100%+ used". Otherwise it is formatted to one decimal,
        /// for example 0.425 becomes "42.5% used".
        /// </summary>
        private string UsedLabel => HasUtilization
            ? (UtilizationRaw!.Value > 1 ? ("100%+ used") : (formatPct(UtilizationRaw.Value) + " used"))
            : "-";
        private string CapacityLeftLabel => HasUtilization ? ("Capacity left " + formatPct(CapacityLeft)) : "Capacity left -";
        private bool ShowCriticalMarker => HasUtilization && UtilizationClamped >= 0.6d;
        /// <summary>
        /// True only when at least one non-null position has a finite beta whose size exceeds
        /// 0.0001.
        /// </summary>
        private bool HasPositionBeta => Account?.Positions?.Any(x => x != null && double.IsFinite(x.Beta) && Math.Abs(x.Beta) > 0.0001) == true;
        /// <summary>
        /// This match is exact and case-sensitive, unlike the Lighter check in
        /// GetUtilizationFraction, which ignores case.
        /// </summary>
        private bool IsEquityExposureAccount => Account?.SourceName == "Nordnet";
        private bool UseNotionalExposureMode => IsEquityExposureAccount;
        private string ExposureTitle => Account?.SourceName == "Nordnet" ? "EXPOSURE (NOTIONAL)" : "EXPOSURE (BETA)";
        private BetaExposure BetaData => GetBetaExposure();
        /// <summary>
        /// Beta net is scaled by the absolute equity and becomes 0 when equity is zero. For
        /// example, BetaNet 5000 with equity -10000 gives 0.5.
        /// </summary>
        private double NetBetaMultiple => EquityValue == 0 ? 0 : BetaData.BetaNet / Math.Abs(EquityValue);
        private double BetaLoadRaw => Math.Abs(NetBetaMultiple);
        /// <summary>
        /// For example, a multiple of -1.4 gives a load of 1.4, which clamps to a full bar.
        /// </summary>
        private double BetaLoadClamped => clamp(BetaLoadRaw, 0, 1);
        private NotionalExposure NotionalData => GetNotionalExposure();
        private double NotionalLoadRaw
        {
            get
            {
                var data = NotionalData;
                // Gives the share of gross exposure that is one-sided. For example, Long 300 and
                // Short 100 give net 200 over gross 400, which is 0.5. A zero gross gives 0.
                return data.Gross <= 0 ? 0 : Math.Abs(data.Net) / data.Gross;
            }
        }
        private double NotionalLoadClamped => clamp(NotionalLoadRaw, 0, 1);
        private double ExposureLoadClamped => UseNotionalExposureMode ? NotionalLoadClamped : BetaLoadClamped;
        private double PnlTodayValue => Account?.PnLToday ?? 0;

        private string BetaBiasLabel
        {
            get
            {
                // A dead zone of ±0.05 around zero counts as neutral.
                if (NetBetaMultiple > 0.05) return "Long Bias";
                if (NetBetaMultiple < -0.05) return "Short Bias";
                return "Neutral";
            }
        }

        private string NotionalBiasLabel
        {
            get
            {
                var data = NotionalData;
                if (data.Gross <= 0) return "Neutral";
                // Unlike NotionalLoadRaw, this keeps the sign of net so it can tell long from
                // short.
                var load = data.Net / data.Gross;
                if (load > 0.05) return "Long Bias";
                if (load < -0.05) return "Short Bias";
                return "Neutral";
            }
        }

        private string NotionalDirectionLabel
        {
            get
            {
                var data = NotionalData;
                // Anything under one dollar counts as flat. For example, net -2500 gives "Net
                // Short -$2 500".
                if (Math.Abs(data.Net) < 1) return "Net Neutral $0";
                return data.Net > 0
                    ? $"Net Long {FormatSignedDollar(data.Net)}"
                    : $"Net Short {FormatSignedDollar(data.Net)}";
            }
        }

        /// <summary>
        /// These visibility checks compare the label text, ignoring case.
        /// </summary>
        private bool ShowNotionalBias => !string.Equals(NotionalBiasLabel, "Neutral", StringComparison.InvariantCultureIgnoreCase);
        private bool ShowBetaBias => !string.Equals(BetaBiasLabel, "Neutral", StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Tries sources in order: exchange margin ratio, the Lighter margin field, equity vs
        /// collateral when no margin is in use, margin over equity, margin over collateral. Returns 0 if balances exist but
        /// nothing else fits, and null when there is no data at all.
        /// </summary>
        private double? GetUtilizationFraction()
        {
            // MarginRatio is tried first; a missing or near-zero ratio falls through to the
            // balance-based rules.
            var exchangeUtilization = Account?.MarginRatio ?? 0;
            if (TryNormalizeRatio(exchangeUtilization, out var normalizedExchangeUtilization))
                return normalizedExchangeUtilization;

            var marginAbs = Math.Abs(Account?.Margin ?? 0);
            var collateralAbs = Math.Abs(Account?.Collateral ?? 0);
            var equityAbs = Math.Abs(Account?.Equity ?? 0);

            // For Lighter, ignoring case, the Margin field itself is read as a ratio or
            // percentage.
            if (string.Equals(Account?.SourceName, "Lighter", StringComparison.InvariantCultureIgnoreCase) &&
                TryNormalizeRatio(marginAbs, out var normalizedLighterUtilization))
                return normalizedLighterUtilization;

            // When no margin is in use, the share of equity above collateral is used. For example,
            // equity 12000 and collateral 9000 give 0.25.
            if (equityAbs > 0 && collateralAbs >= 0 && equityAbs >= collateralAbs &&
                (marginAbs <= 0 || !double.IsFinite(marginAbs)))
            {
                var accountUtilization = (equityAbs - collateralAbs) / equityAbs;
                if (double.IsFinite(accountUtilization))
                    return Math.Abs(accountUtilization);
            }

            // This result is not clamped. For example, margin 3000 over equity 12000 gives 0.25,
            // and margin larger than equity gives more than 1.
            if (equityAbs > 0 && double.IsFinite(marginAbs))
                return marginAbs / equityAbs;

            if (collateralAbs > 0 && double.IsFinite(marginAbs))
                return marginAbs / collateralAbs;

            // If balances exist but no other rule applied, usage is reported as 0, which differs
            // from null.
            if (equityAbs > 0 || collateralAbs > 0)
                return 0;

            return null;
        }

        /// <summary>
        /// Rejects non-finite values and sizes of 0.000001 or less. Any size above 1 is treated as
        /// a percentage and divided by 100, so 45 becomes 0.45 and 150 becomes 1.5. Values up to 1,
        /// including 1 itself, are kept. Negative inputs are made positive first.
        /// </summary>
        private static bool TryNormalizeRatio(double value, out double ratio)
        {
            ratio = 0;
            if (!double.IsFinite(value) || Math.Abs(value) <= 0.000001)
                return false;

            var absolute = Math.Abs(value);
            ratio = absolute > 1 ? (absolute / 100d) : absolute;
            return true;
        }

        /// <summary>
        /// Matches when the normalized names are equal or either contains the other. For example,
        /// "Beta Net" matches "beta_net_value". An empty normalized name never matches.
        /// </summary>
        private static bool IsMetricName(string source, string target)
        {
            var left = NormalizeName(source);
            var right = NormalizeName(target);
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            return left == right || left.Contains(right) || right.Contains(left);
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased, so "Beta-Net" becomes "betanet".
        /// </summary>
        private static string NormalizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// A null account gives zeros for all three values.
        /// </summary>
        private BetaExposure GetBetaExposure()
        {
            return new BetaExposure(
                Account?.BetaNetExposure ?? 0,
                Math.Abs(Account?.BetaLongExposure ?? 0),
                Math.Abs(Account?.BetaShortExposure ?? 0));
        }

        /// <summary>
        /// Notional exposure comes from position market values when any exist. Otherwise it is
        /// rebuilt from the account's NetExposure and GrossExposure totals.
        /// </summary>
        private NotionalExposure GetNotionalExposure()
        {
            double longFromPositions = 0;
            double shortFromPositions = 0;
            foreach (var position in Account?.Positions ?? Enumerable.Empty<Lanrafen.Model.Core.PositionData>())
            {
                // Null positions and non-finite market values are skipped.
                if (position == null || !double.IsFinite(position.MarketValue))
                    continue;

                // A zero market value goes to the long side but adds nothing.
                if (position.MarketValue >= 0)
                    longFromPositions += position.MarketValue;
                else
                    shortFromPositions += Math.Abs(position.MarketValue);
            }

            // The position figures are used only if they gave a nonzero long or short side.
            if (longFromPositions > 0 || shortFromPositions > 0)
                return new NotionalExposure(longFromPositions - shortFromPositions, longFromPositions, shortFromPositions);

            var net = Account?.NetExposure ?? 0;
            var gross = Account?.GrossExposure ?? 0;

            // If gross is missing but net is not, gross is taken as the absolute net.
            if (gross <= 0 && Math.Abs(net) > 0)
                gross = Math.Abs(net);

            if (gross <= 0)
                return new NotionalExposure(0, 0, 0);

            // Long and short are solved from net = long − short and gross = long + short. For
            // example, gross 1000 and net 200 give long 600 and short 400. Max(0, …) floors a side
            // at zero when |net| exceeds gross: gross 100 and net 300 give long 200 and short 0.
            var computedLong = Math.Max(0, (gross + net) / 2d);
            var computedShort = Math.Max(0, (gross - net) / 2d);
            return new NotionalExposure(net, computedLong, computedShort);
        }

        /// <summary>
        /// The tooltip shows clamped utilization, so values above 100% display as 100.0%.
        /// </summary>
        private string BuildMarginTooltip()
        {
            if (!HasUtilization) return "Utilization unavailable";
            return $"Utilization: {formatPct(UtilizationClamped)}\nCapacity left: {formatPct(CapacityLeft)}\nState: {GetRiskStateLabel(CurrentState)}";
        }

        private string BuildExposureTooltip()
        {
            if (UseNotionalExposureMode)
            {
                var notional = NotionalData;
                return $"Long: {FormatDollar(notional.Long)}\nShort: {FormatDollar(notional.Short)}\nNet: {FormatSignedDollar(notional.Net)}\nBias: {NotionalBiasLabel}";
            }

            // In beta mode the tooltip still lists the notional long, short and net, then adds the
            // beta multiple and the unclamped load, which can read above 100%.
            return $"Long: {FormatDollar(NotionalData.Long)}\nShort: {FormatDollar(NotionalData.Short)}\nNet: {FormatSignedDollar(NotionalData.Net)}\nNet beta: {FormatSigned(NetBetaMultiple)}x\nLoad: {formatPct(BetaLoadRaw)}\nBias: {BetaBiasLabel}";
        }

        private static string GetRiskStateLabel(RiskState state)
        {
            return state switch
            {
                RiskState.Safe => "SAFE",
                RiskState.Active => "ACTIVE",
                RiskState.Tight => "TIGHT",
                RiskState.Block => "BLOCK",
                RiskState.Critical => "CRITICAL",
                _ => "-"
            };
        }

        /// <summary>
        /// NaN passes through unchanged, because both comparisons are false.
        /// </summary>
        private static double clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Uses one decimal in invariant culture, so 0.1234 becomes "12.3%".
        /// </summary>
        private static string formatPct(double fraction)
        {
            return (fraction * 100).ToString("N1", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Clamping first makes any value above 1 Critical and any negative value Safe. Each lower
        /// bound is inclusive, so 0.30 is Active and 0.90 is Critical.
        /// </summary>
        private static RiskState computeState(double utilization)
        {
            var u = clamp(utilization, 0, 1);
            if (u < 0.30) return RiskState.Safe;
            if (u < 0.60) return RiskState.Active;
            if (u < 0.80) return RiskState.Tight;
            if (u < 0.90) return RiskState.Block;
            return RiskState.Critical;
        }

        private static string computeFillColor(RiskState state)
        {
            return state switch
            {
                RiskState.Safe => "safe",
                RiskState.Active => "active",
                RiskState.Tight => "tight",
                RiskState.Block => "block",
                RiskState.Critical => "critical",
                _ => "unknown"
            };
        }

        /// <summary>
        /// For example, 0.456 becomes "width:45.6%;". Out-of-range values are clamped to 0–100%.
        /// </summary>
        private static string GetWidthStyle(double fraction)
        {
            var pct = clamp(fraction, 0, 1) * 100.0;
            return "width:" + pct.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%;";
        }

        /// <summary>
        /// A dead zone of ±0.01 around zero is styled as flat.
        /// </summary>
        private string GetNetBetaClass()
        {
            if (NetBetaMultiple > 0.01) return "rc-net-pos";
            if (NetBetaMultiple < -0.01) return "rc-net-neg";
            return "rc-net-flat";
        }

        /// <summary>
        /// Uses the same one-dollar dead zone as NotionalDirectionLabel.
        /// </summary>
        private string GetNetNotionalClass()
        {
            var data = NotionalData;
            if (data.Net > 1) return "rc-net-pos";
            if (data.Net < -1) return "rc-net-neg";
            return "rc-net-flat";
        }

        /// <summary>
        /// Gives up to two decimals, with the invariant comma group separator swapped for a space.
        /// For example, 1234567.891 becomes "1 234 567.89".
        /// </summary>
        private static string FormatNumber(double value)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:#,0.##}", value)
                .Replace(",", " ");
        }

        private static string FormatSignedNumber(double value)
        {
            // Only "+" is added; negative numbers keep the minus from formatting, and zero has no
            // sign.
            return (value > 0 ? "+" : string.Empty) + FormatNumber(value);
        }

        private static string FormatSigned(double value)
        {
            // Gives up to two decimals with no grouping. For example, 1.456 becomes "+1.46".
            return (value > 0 ? "+" : string.Empty) + value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string FormatDollar(double value)
        {
            // The sign is dropped; callers show direction separately.
            return "$" + FormatNumber(Math.Abs(value));
        }

        private static string FormatSignedDollar(double value)
        {
            // The sign goes before the dollar symbol. For example, -2500 gives "-$2 500" and 0
            // gives "$0".
            var sign = value > 0 ? "+" : (value < 0 ? "-" : string.Empty);
            return sign + "$" + FormatNumber(Math.Abs(value));
        }

        private static string GetPnlStyle(double value)
        {
            // If the shared AppConstants.ColorService is null, white is used instead.
            var color = AppConstants.ColorService?.GetPNLColor(value) ?? "#FFFFFF";
            return "color:" + color;
        }
    }
}
