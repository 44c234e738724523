/*
 * Edits a basket strategy that prices a target instrument against weighted hedge legs. When the
 * CurrentGroup parameter selects a different config from BasketConfigs, UpdateLayout caches
 * dividend data once, fetches quotes for the config's legs and fills targetLeg, the hedge list
 * legs, an optional futureLeg and Params. After each render, UpdateState turns those legs into
 * per-target-share basket prices, weights, a NAV discount and a residual, then requests another
 * render. SaveChange writes edited shares and Params back into CurrentConfig and spreads them to
 * the group's other configs through the strategy engine.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace SeldaTia.Component.Pages.DockApp.StrategyEdits
{
    public partial class BasketDerivative : ComponentBase
    {
        #region Setup
        /// <summary>
        /// The injected instrument engine viewed as the streaming interface; the as-cast yields
        /// null if the engine does not implement it.
        /// </summary>
        private IInstrumentStreamEngine _streamInstrument => (_instrument as IInstrumentStreamEngine)!;

        [Inject] private ISnackbar _snack { get; set; } = default!;
        [Inject] IStrategyEngine _strategy { get; set; } = default!;
        [Inject] IInstrumentEngine _instrument { get; set; } = default!;

        [Parameter] public StrategyConfig[] BasketConfigs { get; set; } = Array.Empty<StrategyConfig>();

        /// <summary>
        /// Hedge legs only, rebuilt by UpdateLayout; the target lives in targetLeg and the summed
        /// basket row in totalLeg.
        /// </summary>
        private readonly List<BasketLeg> legs = new();
        private BasketLeg targetLeg = new();
        private BasketLeg totalLeg = new();
        private BasketLeg futureLeg = new();

        /// <summary>
        /// Notional that per-leg values are scaled by; it cancels out of the basket prices. E.g.
        /// target Share 4 gives 2000/4 = 500, and a leg with Share 2 and Ask 100 gets AskBasket
        /// 2*500*100/2000 = 50, which is Share*Ask/targetShare.
        /// </summary>
        private double TargetTradeAmount = 2000;
        private double Divider = 1000000; //Display as mSEK

        const string OtherHoldName = "OtherHolding";
        const string NetDebtName = "NetDebt";
        const string NormalizeDiscountName = "NormalizeDiscount";
        const string FutureMultiplierName = "FutureMultiplier";

        /// <summary>
        /// Dividend data keyed by symbol, filled on the first UpdateLayout and kept for the
        /// component's lifetime.
        /// </summary>
        private readonly Dictionary<string, DividentData> Dividents = new();


        /// <summary>
        /// Only these four keys are read from and written to a config's parameters; other keys are
        /// ignored. Values are not reset between configs, so a key that a newly selected config
        /// lacks keeps its previous value.
        /// </summary>
        private Dictionary<string, double> Params = new()
        {
            [OtherHoldName] = 0,
            [NetDebtName] = 0,
            [NormalizeDiscountName] = 0,
            [FutureMultiplierName] = 1
        };
        [Parameter] public string? CurrentGroup { get; set; }

        private StrategyConfig CurrentConfig = null!;


        /// <summary>
        /// Recalculates after every render once a config is selected, and UpdateState requests
        /// another render, so the figures keep refreshing about every 100 ms.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            await Task.Delay(100);
           if (legs.Count >=0 && CurrentConfig != null)
                UpdateState();
        }

        protected override async void OnParametersSet()
        {
            base.OnParametersSet();
            // Picks the first config whose GroupName matches; null when none does, in which case
            // nothing is loaded but the page still re-renders.
            var selectedConfig = BasketConfigs.FirstOrDefault(x => x.GroupName == CurrentGroup);

            // Reference comparison, so the layout is reloaded only when a different config object
            // is selected, not when the same one is passed again.
            if(CurrentConfig != selectedConfig)
            {
                CurrentConfig = selectedConfig!;
                if (CurrentConfig != null)
                    await UpdateLayout();
                await InvokeAsync(StateHasChanged);
            }
        }

        private async Task UpdateLayout()
        {
            // Dividends are fetched only while the cache is empty, so a failed request is retried
            // on the next layout; TryAdd keeps the first entry when a symbol repeats.
            if (Dividents.Count == 0)
            {
                var responseDatas = await _instrument.GetNordnetDividents();
                if (responseDatas.Success)
                {
                    foreach (var item in responseDatas.Data!)
                    {
                        Dividents.TryAdd(item.Symbol, item);
                    }
                }
            }

            var instruments = CurrentConfig.Legs.Select(x => x.Identifier).ToArray();
            var containers = await _streamInstrument.GetInstrumentContainers(instruments);
            var target = CurrentConfig.Legs.FirstOrDefault(x => x.IsTarget);

            var defaultTargetTradeAmount = TargetTradeAmount / target.ShareCount;
            var targetContainer = containers.FirstOrDefault(x => x.Identifier == target.Identifier);

            targetLeg.Symbol = target.Symbol;
            targetLeg.Share = target.ShareCount;

            // Copies matching config parameters over Params before the legs are built.
            foreach (var item in CurrentConfig.Parameters)
                if (Params.ContainsKey(item.Key))
                    Params[item.Key] = item.DoubleData;


            legs.Clear();

            // Returning here leaves no hedge legs and the target prices at zero.
            if (targetContainer == null)
            {
                targetLeg.Ask = targetLeg.Bid = 0;
                return;
            }

            targetLeg.Ask = targetContainer.AskPrice;
            targetLeg.Bid = targetContainer.BidPrice;
            // Legs without a matching quote container are skipped, so they get no row and
            // SaveChange leaves their ShareCount unchanged.
            foreach (var hedge in CurrentConfig.Legs)
            {
                if (hedge.Identifier == target.Identifier)
                    continue;

                var container = containers.FirstOrDefault(x => x.Identifier == hedge.Identifier);
                if (container == null)
                    continue;

                // Dividend data is matched by the container's symbol; an unknown symbol gets a
                // default DividentData.
                var div = Dividents.ContainsKey(container.Symbol) ? Dividents[container.Symbol] : new DividentData();

                BasketLeg Leg = new() { Identifier = hedge.Identifier, Symbol = hedge.Symbol };
                legs.Add(Leg);
                Leg.Ask = container.AskPrice;
                Leg.Bid = container.BidPrice;
                Leg.Divident = div.Volume;
                Leg.Date = div.ExcludingDate;
                Leg.Share = hedge.ShareCount;
            }

            // Cleared first so UpdateState skips the future residual unless a future is configured
            // below and quoted with a nonzero bid.
            futureLeg.Bid = 0;
            var futureIdentifierKey = "FutureIdentifier";
            var hasFutureKey = "HasFuture";

            var hasFuture = CurrentConfig.Parameters.FirstOrDefault(x => x.Key == hasFutureKey);
            var futureIdentifierParam = CurrentConfig.Parameters.FirstOrDefault(x => x.Key == futureIdentifierKey);


            // Both HasFuture set true and a FutureIdentifier string are needed to price the
            // future.
            if (hasFuture?.BoolData == true && futureIdentifierParam?.StringData != null)
            {
                var futureContainer = await _streamInstrument.GetInstrumentContainer(futureIdentifierParam.StringData);
                futureLeg.Symbol = futureContainer.Symbol;
                futureLeg.Ask = futureContainer.AskPrice;
                futureLeg.Bid = futureContainer.BidPrice;
            }

        }
        #endregion

        private async void UpdateState()
        {
            var defaultTargetTradeAmount = TargetTradeAmount / targetLeg.Share;
            // NormalizeDiscount is a percentage, e.g. 5 gives adjRate 0.95, which scales
            // ShareHedge and AdjValue.
            var adjRate = 1 - Params[NormalizeDiscountName] / 100;
            foreach (var leg in legs)
            {
                // Leg market value in millions; DivAmount uses Divider for the same scaling.
                leg.MSEK = (leg.Share * leg.Ask) / 1000000;
                leg.SharePortfolio = leg.Share * defaultTargetTradeAmount;
                leg.DivAmount = leg.Share * (leg.Divident) / Divider;

                leg.ShareHedge = leg.Share * defaultTargetTradeAmount * adjRate;

                leg.BidBasket = leg.Share * defaultTargetTradeAmount * leg.Bid / TargetTradeAmount;
                leg.AskBasket = leg.Share * defaultTargetTradeAmount * leg.Ask / TargetTradeAmount;
                leg.AdjValue = leg.Share * defaultTargetTradeAmount * adjRate * leg.Bid / TargetTradeAmount;
            }

            totalLeg.Symbol = "Basket";
            // OtherHolding and NetDebt are added to the total, so leg weights are shares of the
            // whole including them, e.g. legs of 60 and 20 plus 20 other give weights 60 and 20.
            totalLeg.MSEK = legs.Sum(x => x.MSEK) + Params[OtherHoldName] + Params[NetDebtName];
            totalLeg.Ask = totalLeg.AskBasket = legs.Sum(x => x.AskBasket);
            totalLeg.Bid = totalLeg.BidBasket = legs.Sum(x => x.BidBasket);
            totalLeg.AdjValue = legs.Sum(x => x.AdjValue);
            totalLeg.DivAmount = legs.Sum(x => x.DivAmount);



            foreach (var leg in legs)
            {
                leg.Weight = (leg.MSEK) * 100 / totalLeg.MSEK;
            }

            // IsNormal rejects zero, NaN and infinite sums, so the NAV figures keep their last
            // values until both basket prices are usable. E.g. target Bid 90 against basket Ask
            // 100 gives navBid 10.
            if (double.IsNormal(totalLeg.Ask) && double.IsNormal(totalLeg.Bid))
            {
                 navBid = (1 - targetLeg.Bid / totalLeg.Ask) * 100;
                 navAsk = (1 - targetLeg.Ask / totalLeg.Bid) * 100;
            }

            // Gap between the discounted basket bid value and the target ask, divided by the
            // notional; futureResidual divides it further by the future bid and FutureMultiplier.
            residualAmount = (totalLeg.AdjValue - targetLeg.Ask) / TargetTradeAmount;
            if (futureLeg.Bid != 0)
                futureResidual = residualAmount / futureLeg.Bid / Params[FutureMultiplierName];

            await InvokeAsync(StateHasChanged);
        }

        private double navBid;
        private double navAsk;
        double residualAmount;
        double futureResidual;
        /// <summary>
        /// Leg share counts and parameters are written into CurrentConfig first and then copied to
        /// every other config in BasketConfigs. CurrentConfig and those other configs are passed to
        /// AddUpdateStrategy and RegisterStrategy.
        /// </summary>
        public async void SaveChange()
        {
            if (CurrentConfig == null)
                return;
            await InvokeAsync(StateHasChanged);
            await Task.Delay(100);
            // Only legs shown in the table are written back; the target is found by IsTarget as in
            // UpdateLayout.
            var target = CurrentConfig.Legs.FirstOrDefault(x => x.IsTarget);
            target.ShareCount = targetLeg.Share;

            foreach (var leg in legs)
            {
                var hedge = CurrentConfig.Legs.FirstOrDefault(x => x.Identifier == leg.Identifier);
                hedge.ShareCount = leg.Share;
            }

            foreach (var item in CurrentConfig.Parameters)
                if (Params.ContainsKey(item.Key))
                    item.DoubleData = Params[item.Key];
            await _strategy.AddUpdateStrategy(CurrentConfig);
            await _strategy.RegisterStrategy(CurrentConfig);

            // Other configs keep their own parameter list; only entries whose key is one of the
            // four Params keys are overwritten, and missing keys are not added.
            foreach (var config in BasketConfigs)
            {
                if (config == CurrentConfig)
                    continue;

                config.Legs.Clear();
                config.Legs.AddRange(CurrentConfig.Legs);
                foreach (var item in config.Parameters)
                    if (Params.ContainsKey(item.Key))
                        item.DoubleData = Params[item.Key];

                await _strategy.AddUpdateStrategy(config);
                await _strategy.RegisterStrategy(config);
            }

            _snack.Add($"Baskets {CurrentGroup} Updated Successfully", Severity.Success);
        }

        /// <summary>
        /// Sum of share times dividend over the hedge legs; the per-share and percent variants
        /// return 0 when target Share or basket Ask is zero.
        /// </summary>
        private double DividendImpactTotal => legs.Sum(x => x.Share * x.Divident);

        private double DividendImpactPerShare => targetLeg.Share == 0 ? 0 : DividendImpactTotal / targetLeg.Share;

        private double DividendImpactPercent
        {
            get
            {
                var price = totalLeg.Ask;
                return price == 0 ? 0 : DividendImpactPerShare / price * 100;
            }
        }

        /// <summary>
        /// The sign is chosen separately and the absolute value formatted, so zero gets no sign,
        /// e.g. -1.5 with format 0.00 gives -1.50.
        /// </summary>
        private static string FormatSigned(double value, string format)
        {
            var sign = value > 0 ? "+" : value < 0 ? "-" : string.Empty;
            return $"{sign}{Math.Abs(value).ToString(format)}";
        }

        /// <summary>
        /// The leg's dividend per target share, e.g. Share 2 and dividend 3 with target Share 4
        /// gives 1.5; 0 when target Share is 0.
        /// </summary>
        private double GetNextDividendImpact(BasketLeg leg)
        {
            if (targetLeg.Share == 0)
                return 0;
            return leg.Share * leg.Divident / targetLeg.Share;
        }

        private string GetDividendTooltip(BasketLeg leg)
        {
            // A missing ex-date shows n/a; the per-target-share figure matches
            // GetNextDividendImpact.
            var date = leg.Date?.ToString("MMM d") ?? "n/a";
            var legTotal = leg.Share * leg.Divident;
            var perTargetShare = targetLeg.Share == 0 ? 0 : legTotal / targetLeg.Share;
            return $"Dividend {leg.Divident:0.####} × {leg.Share:0.####} shares = {legTotal:0.####} (Per target share: {perTargetShare:0.####}, Ex-date: {date})";
        }
    }
}
