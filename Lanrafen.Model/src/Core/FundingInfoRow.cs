/*
 * Scores one instrument group across two sources as a funding-rate arbitrage candidate. Create
 * parses a name of the form group_sourceA_sourceB into a row, and Update then takes the two
 * tickers, the pair's slippage and basis figures and the thresholds, and derives the spreads, net
 * edge, capacity, risk and tier labels, a FundingOpportunity and a tooltip. Update returns whether
 * the pair qualifies. TickerStyle, serialized as "w2ui", colors the row by NetFundingEdge.
 */
using Lanrafen.Model.App;

namespace Lanrafen.Model.Core
{
    public class FundingInfoRow
    {
        /// <summary>
        /// These four are set only by the private constructor that Create uses; the public
        /// constructor leaves them null.
        /// </summary>
        public string Id { get; }

        public string GroupName { get; }

        public string SymbolASource { get; }

        public string SymbolBSource { get; }

        public double SymbolAFunding { get; set; }

        public double SymbolBFunding { get; set; }

        public double DailyFundingBps { get; set; }

        public double PxBps { get; set; }

        public double Net1dBps { get; set; }

        public string Tooltip { get; private set; }

        public double FundingArb { get; set; }

        public double CarryBreakdown { get; set; }

        public string BestVenuePair { get; set; }

        public double NetFundingEdge { get; set; }

        public string Stability { get; set; }

        public string Capacity { get; set; }

        public string Risk { get; set; }

        public double RiskAdjustedScore { get; set; }

        public double CapacityRatio { get; set; }

        public double LiquidityAdjustedCapacity { get; set; }

        public double Persistence24h { get; set; }

        public double Persistence7d { get; set; }

        public double InversionRate { get; set; }

        public double HalfLifeHours { get; set; }

        public double BasisVolatilityBps { get; set; }

        public double ExpectedHedgeSlippageBps { get; set; }

        public bool IsOpportunity { get; private set; }

        public FundingOpportunity Opportunity { get; private set; }

        [System.Text.Json.Serialization.JsonPropertyName("w2ui")]
        public object TickerStyle { get { return GetStyle(); } }

        public virtual object GetStyle()
        {
            return new
            {
                class_style = new
                {
                    style = AppConstants.ColorService.GetPNLColor(NetFundingEdge)
                }
            };
        }

        public FundingInfoRow() { }

        private FundingInfoRow(string id, string group, string symbolA, string symbolB)
        {
            Id = id;
            GroupName = group;
            SymbolASource = symbolA;
            SymbolBSource = symbolB;
        }

        /// <summary>
        /// Only this method sets IsOpportunity, Opportunity and Tooltip. It returns the same value
        /// it stores in IsOpportunity.
        /// </summary>
        public bool Update(
            TickerInfo ta,
            TickerInfo tb,
            FundingPairMetrics pairMetrics,
            FundingMetricsConfig config)
        {
            // If either ticker is missing, only IsOpportunity is cleared; every other metric keeps
            // its value from the previous update.
            if (ta == null || tb == null)
            {
                IsOpportunity = false;
                return false;
            }

            // A missing funding rate counts as 0 here and in FundingArb. DailyFundingBps, however,
            // is recomputed only when both rates exist and otherwise keeps its previous value.
            SymbolAFunding = ta.FundingRate ?? default(double);
            SymbolBFunding = tb.FundingRate ?? default(double);
            FundingArb = Math.Round(SymbolAFunding - SymbolBFunding, 2);

            if (ta.FundingRate.HasValue && tb.FundingRate.HasValue)
            {
                var fundingSpread = (ta.FundingRate.Value - tb.FundingRate.Value);
                // A spread of 10 gives 10 / 365 * 100, about 2.74.
                DailyFundingBps = fundingSpread / 365.0 * 100.0;
            }

            // The price gap is taken relative to the sum of the two prices: 101 and 99 give 2 /
            // 200 * 10000 = 100. If either price is not positive, PxBps keeps its previous value.
            if (ta.AvgPrice > 0 && tb.AvgPrice > 0)
                PxBps = (ta.AvgPrice - tb.AvgPrice) / (ta.AvgPrice + tb.AvgPrice) * 10000.0;

            Net1dBps = DailyFundingBps + PxBps;

            var gross = Math.Abs(FundingArb) + Math.Abs(PxBps);
            // This is the funding share of the combined move as a percentage: FundingArb 1 and
            // PxBps 3 give 25.
            CarryBreakdown = gross > 0 ? Math.Round((Math.Abs(FundingArb) * 100.0) / gross, 2) : 0;

            var metricsA = new FundingStabilityMetrics();
            var metricsB = new FundingStabilityMetrics();
            Persistence24h = (metricsA.Window24h.Persistence + metricsB.Window24h.Persistence) / 2.0;
            Persistence7d = (metricsA.Window7d.Persistence + metricsB.Window7d.Persistence) / 2.0;
            InversionRate = Math.Max(metricsA.Window7d.InversionRate, metricsB.Window7d.InversionRate);
            HalfLifeHours = Math.Max(metricsA.HalfLifeHours, metricsB.HalfLifeHours);
            // The larger volatility of the two is used and then floored at MinNormalizedVol, which
            // keeps the risk score's divisor positive when that floor is above zero.
            var normalizedVol = Math.Max(metricsA.Window7d.NormalizedVolatility, metricsB.Window7d.NormalizedVolatility);
            normalizedVol = Math.Max(normalizedVol, config.MinNormalizedVol);

            var rawNet = DailyFundingBps + PxBps;
            // The fee is charged once for each side. For example, 102.74 gross minus 2 in fees,
            // 0.5 slippage and 0.2 tax gives 100.04.
            var feeCost = config.FeeBpsPerSide * 2.0;
            var slippage = pairMetrics?.ExpectedHedgeSlippageBps ?? 0.0;
            rawNet -= (feeCost + slippage + config.FundingTaxBps);
            NetFundingEdge = rawNet;

            // A missing open interest or volume counts as 0, which makes capacity 0. The smaller
            // venue sets each limit.
            var capacityOi = Math.Min(ta.OpenInterest ?? default(double), tb.OpenInterest ?? default(double));
            var capacityVol = Math.Min(ta.QuoteVolume ?? default(double), tb.QuoteVolume ?? default(double));
            // With open interest 1000 and 800, volumes 500 and 600, MaxOiFraction 0.1 and
            // DepthMultiplier 0.2, this is min(80, 100) = 80, and CapacityRatio is 80 / 800 = 0.1.
            LiquidityAdjustedCapacity = Math.Min(
                capacityOi * config.MaxOiFraction,
                capacityVol * config.DepthMultiplier);
            CapacityRatio = capacityOi > 0 ? LiquidityAdjustedCapacity / capacityOi : 0.0;

            var absNetEdge = Math.Abs(NetFundingEdge);
            // The edge is scaled down by volatility and by one plus the inversion rate, so pairs
            // that flip sign more often score lower.
            RiskAdjustedScore = normalizedVol > 0 ? absNetEdge / (normalizedVol * (1.0 + InversionRate)) : 0.0;

            Stability = GetTierLabel(Persistence7d, config.StabilityHighScore, config.StabilityMediumScore);
            Capacity = GetTierLabel(CapacityRatio, config.CapacityHighRatio, config.CapacityMediumRatio);
            // A higher score means lower risk, which is why the labels run the other way from the
            // stability and capacity tiers.
            Risk = GetRiskTierLabel(RiskAdjustedScore, config);

            // With FundingArb of zero or more, A is shorted and B is held long, so the short side
            // is always the source with the higher funding rate. The label reads short/long.
            var longEx = FundingArb >= 0 ? SymbolBSource : SymbolASource;
            var shortEx = FundingArb >= 0 ? SymbolASource : SymbolBSource;
            BestVenuePair = $"{shortEx}/{longEx}";

            var stabilityScore = Persistence7d / (1.0 + InversionRate + normalizedVol);
            Opportunity = new FundingOpportunity
            {
                Symbol = GroupName,
                LongExchange = longEx,
                ShortExchange = shortEx,
                NetFundingEdge = NetFundingEdge,
                StabilityScore = stabilityScore,
                CapacityTier = GetTier(CapacityRatio, config.CapacityHighRatio, config.CapacityMediumRatio),
                RiskScore = RiskAdjustedScore
            };

            BasisVolatilityBps = pairMetrics?.BasisVolatilityBps ?? 0.0;
            ExpectedHedgeSlippageBps = slippage;

            // All four conditions must hold. A pair listing the same source on both sides is never
            // an opportunity.
            IsOpportunity = 
                Persistence7d >= config.MinPersistence &&
                LiquidityAdjustedCapacity >= config.MinCapacityNotional &&
                NetFundingEdge > 0 &&
                SymbolASource != SymbolBSource;

            Tooltip =
                $"{SymbolASource} Funding   : {ta.FundingRate:N2}\n" +
                $"{SymbolBSource} Funding   : {tb.FundingRate:N2}\n" +
                $"Persistence 24h/7d : {Persistence24h:0.00}/{Persistence7d:0.00}\n" +
                $"Half-Life (hrs)    : {HalfLifeHours:0.0}\n" +
                $"Inversion Rate     : {InversionRate:0.00}\n" +
                $"OI Ratio           : {CapacityRatio:0.00}\n" +
                $"Stability/Capacity : {Stability}/{Capacity}\n" +
                $"Risk               : {Risk}\n" +
                $"Basis Vol (bps)    : {BasisVolatilityBps:0.00}\n" +
                $"Hedge Slippage bps : {ExpectedHedgeSlippageBps:0.00}";

            return IsOpportunity;
        }

        public static FundingInfoRow Create(string name)
        {
            // "ABC_SrcA_SrcB" gives group "ABC" and sources "SrcA" and "SrcB". A name with any
            // other number of underscore parts returns null, and a null name throws.
            var token = name.Split('_');

            if (token.Length != 3)
                return null;

            return new FundingInfoRow(name, token[0], token[1], token[2]);
        }

        /// <summary>
        /// Both thresholds are inclusive, and high is checked first, so a value equal to high is
        /// "High".
        /// </summary>
        private static string GetTierLabel(double value, double high, double medium)
        {
            if (value >= high) return "High";
            if (value >= medium) return "Med";
            return "Low";
        }

        private static FundingQualityTier GetTier(double value, double high, double medium)
        {
            if (value >= high) return FundingQualityTier.High;
            if (value >= medium) return FundingQualityTier.Medium;
            return FundingQualityTier.Low;
        }

        private static string GetRiskTierLabel(double score, FundingMetricsConfig config)
        {
            if (score >= config.RiskScoreHigh) return "Low";
            if (score >= config.RiskScoreMedium) return "Med";
            return "High";
        }

        private static string GetRelativeLabel(double value)
        {
            if (value >= 1.2) return "High";
            if (value >= 0.8) return "Normal";
            return "Low";
        }
    }
}
