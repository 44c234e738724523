/*
 * Backtests one AlphaDualEngine per offset on a bar series and builds chart series and a summary
 * row for each. Every per-engine dictionary is keyed by the engine name set in the constructor,
 * and Feed and RunPrice look values up by that key. Feed walks the bars in time order and passes
 * each bar through RunPrice for every engine. RunPrice fills resting orders against the bar range,
 * lets the engine update and place orders, and books fees, realised PNL and holding times whenever
 * the position goes flat. After the last bar, Feed writes one string row per engine into Datas.
 */
using Lanrafen.Analytics.AlphaEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace Lanrafen.Analytics.IntegrationEngines
{
    public class AlphaEngineTester
    {
        public const string Markers = nameof(Markers);
        const string OSLevels = nameof(OSLevels);
        const string DCLevels = nameof(DCLevels);
        const string Extremes = "Extreme";
        public const string Volumes = nameof(Volumes);

        const string BuyShape = "arrowUp";
        const string SellShape = "arrowDown";
        const string CloseShape = "circle";

        /// <summary>
        /// Each row built in Feed holds ten values that line up with these captions from "Offset"
        /// on; the row is stored under the engine name.
        /// </summary>
        static public readonly string[] Headers = new string[] { "Id", "Offset", "R PNL", "U Pnl", "Fee", "Open Pos", "Total Trade", "Entry Orders", "Pft Orders", "Close Orders", "Avg Position(min)" };
        static public Dictionary<string, string> Colors = new Dictionary<string, string> { [OSLevels] = "#FFCC66", [DCLevels] = "#FFFF00", [Extremes] = "#97fcd8", [Volumes] = "#808080" };

        /// <summary>
        /// Fee rate: each booking multiplies the PNL engine's Market value by it and adds the
        /// absolute result to Fees.
        /// </summary>
        private double _fee;

        Dictionary<string, PNL> PftEngines { get; } = new Dictionary<string, PNL>();
        Dictionary<string, double> Fees = new Dictionary<string, double>();

        Dictionary<string, List<double>> PositionDuration { get; } = new Dictionary<string, List<double>>();

        /// <summary>
        /// Realised PNL, summed each time an engine's position is booked flat.
        /// </summary>
        Dictionary<string, double> TotalPnls { get; } = new Dictionary<string, double>();

        /// <summary>
        /// Session bounds read by CalculateMarketDuration; Feed overwrites them at each date change
        /// between consecutive bars.
        /// </summary>
        TimeSpan MarketOpen = new TimeSpan(9, 0, 0);
        TimeSpan MarketClose = new TimeSpan(17, 0, 0);

        public Dictionary<string, Dictionary<string, List<ChartContent>>> ChartDatas { get; } = new Dictionary<string, Dictionary<string, List<ChartContent>>>();

        public Dictionary<string, string[]> Datas { get; } = new Dictionary<string, string[]>();

        List<AlphaDualEngine> alphaEngines = new List<AlphaDualEngine>();

        /// <summary>
        /// Each threshold gets a cloned config named "Engine @{s}" with Offset = s; two equal
        /// thresholds give the same name, and the first dictionary Add then throws
        /// ArgumentException.
        /// </summary>
        public AlphaEngineTester(double[] buythresholds, double fee, AlphaConfig coreConfig)
        {
            _fee = fee;
            foreach (var s in buythresholds)
            {
                var config = coreConfig.Clone();
                config.Name = $"Engine @{s}";
                config.Offset = s;

                PftEngines.Add(config.Name, new PNL());
                var chartDatas = new Dictionary<string, List<ChartContent>> { [Markers] = new List<ChartContent>(), [OSLevels] = new List<ChartContent>(), [DCLevels] = new List<ChartContent>(), [Extremes] = new List<ChartContent>(), [Volumes] = new List<ChartContent>() };
                ChartDatas.Add(config.Name, chartDatas);

                PositionDuration.Add(config.Name, new List<double>());
                TotalPnls.Add(config.Name, 0d);
                Fees.Add(config.Name, 0);
                alphaEngines.Add(new AlphaDualEngine(config));
            }
        }

        public void Feed(Bucket[] buckets, List<ChartContent> allChart)
        {
            // previous starts as the array's first element, taken before sorting, and then follows
            // the sorted bars. Example: a last bar at 16:55 and a next-day first bar at 09:05 set
            // MarketClose to 16:55 and MarketOpen to 09:05.
            var previous = buckets[0];
            foreach (var bucket in buckets.OrderBy(x => x.DateTime))
            {
                if (previous.DateTime.Date != bucket.DateTime.Date)
                {
                    MarketOpen = bucket.DateTime.TimeOfDay;
                    MarketClose = previous.DateTime.TimeOfDay;
                }
                previous = bucket;

                allChart.Add(new ChartContent { Id = bucket.DateTime, Value = bucket.Close });
                // All engines see a bar before any engine sees the next one.
                foreach (var alphaEngine in alphaEngines)
                {
                    RunPrice(alphaEngine, bucket);
                }
            }

            foreach (var alphaEngine in alphaEngines)
            {
                var pnlEngine = PftEngines[alphaEngine.Name];
                var totalPnl = TotalPnls[alphaEngine.Name];
                var chartDatas = ChartDatas[alphaEngine.Name][Markers];
                var fee = Fees[alphaEngine.Name];

                var totalOrder = chartDatas.Count;
                // The markers list holds sell, buy and close markers, so totalOrder counts all
                // three; entry and profit markers match on refData, and close markers carry no
                // refData, so they are counted by shape.
                var entryOrder = chartDatas.Where(x => x.Marker.refData == "Entry").Count();
                var pftOrder = chartDatas.Where(x => x.Marker.refData == "Pft").Count();
                var closeOrder = chartDatas.Where(x => x.Marker.shape == CloseShape).Count();

                var avgPostion = PositionDuration[alphaEngine.Name].Count > 0 ? PositionDuration[alphaEngine.Name].Average() : 0d;

                var data = new object[] { alphaEngine.OffSet, totalPnl.ToString("N2"), pnlEngine.Pnl.ToString("N2"), fee.ToString("N2"), pnlEngine.Position, totalOrder, entryOrder, pftOrder, closeOrder, avgPostion.ToString("N2") };
                // Datas.Add throws if Feed runs a second time on the same tester, because the
                // names are already present.
                Datas.Add(alphaEngine.Name, data.Select(x => x.ToString()).ToArray());
            }
        }

        private void RunPrice(AlphaDualEngine engine, Bucket bucket)
        {
            var pnlEngine = PftEngines[engine.Name];
            var charts = ChartDatas[engine.Name];
            var chartDatas = charts[Markers];

            // Marks the open position at the bar close before any fill, so PNL booked below
            // includes this bar's price.
            pnlEngine.PriceUpdate(bucket.Close, 1);

            // A resting sell fills only if the whole bar traded at or above its price (Price <=
            // Low). Example: a sell at 101 fills on a bar with Low 101.5 but not on one with Low
            // 100.9. The check runs before engine.Feed, so orders placed on the previous bar are
            // tested against this bar.
            if (engine.SellState is not null && engine.SellState.Price <= bucket.Low)
            {
                var sellOrder = new OrderData { CreatedOn = bucket.DateTime, OpenVolume = engine.SellState.Volume, Price = engine.SellState.Price, OpenPrice = engine.SellState.Price, Volume = engine.SellState.Volume, TradedVolume = engine.SellState.Volume, StrategyReference = engine.SellState.StrategyReference, Side = Side.Sell };
                pnlEngine.TradeUpdate(new TradeOrderData { Price = sellOrder.Price, Volume = sellOrder.Volume, Side = Side.Sell });
                engine.OnTrade(sellOrder);

                // A fill that flattens the position books the round trip (fee, then Pnl into
                // TotalPnls), then resets the PNL engine so the next trade starts from zero.
                if (pnlEngine.Position == 0)
                {
                    Fees[engine.Name] += Math.Abs(pnlEngine.Market * _fee);
                    TotalPnls[engine.Name] += pnlEngine.Pnl;
                    pnlEngine.Reset();
                }

                // Removes the offset text from the strategy reference, so the label can equal the
                // "Entry" and "Pft" values that Feed counts.
                var refData = engine.SellState.StrategyReference.Replace(engine.OffSet.ToString(), string.Empty).Trim();
                chartDatas.Add(new ChartContent
                {
                    Id = bucket.DateTime,
                    Value = bucket.Close,
                    Marker = new ChartMarker
                    {
                        time = new DateTimeOffset(bucket.DateTime).ToUnixTimeSeconds(),
                        position = "aboveBar",
                        color = "Red",
                        shape = SellShape,
                        refData = refData,
                        text = $"{refData} V:{sellOrder.Volume:N2}",
                    }
                });
            }

            // Mirror of the sell check: a buy fills only if Price >= High. It runs after the sell
            // check, so both sides can fill on one bar.
            if (engine.BuyState is not null && engine.BuyState.Price >= bucket.High)
            {
                var buyOrder = new OrderData { CreatedOn = bucket.DateTime, Price = engine.BuyState.Price, OpenPrice = engine.BuyState.Price, OpenVolume = engine.BuyState.Volume, Volume = engine.BuyState.Volume, TradedVolume = engine.BuyState.Volume, StrategyReference = engine.BuyState.StrategyReference, Side = Side.Buy };
                pnlEngine.TradeUpdate(new TradeOrderData { Price = buyOrder.Price, Volume = buyOrder.Volume, Side = Side.Buy });
                engine.OnTrade(buyOrder);

                if (pnlEngine.Position == 0)
                {
                    Fees[engine.Name] += Math.Abs(pnlEngine.Market * _fee);
                    TotalPnls[engine.Name] += pnlEngine.Pnl;
                    pnlEngine.Reset();
                }

                var refData = engine.BuyState.StrategyReference.Replace(engine.OffSet.ToString(), string.Empty).Trim();
                chartDatas.Add(new ChartContent
                {
                    Id = bucket.DateTime,
                    Value = bucket.Close,
                    Marker = new ChartMarker
                    {
                        time = new DateTimeOffset(bucket.DateTime).ToUnixTimeSeconds(),
                        position = "belowBar",
                        color = "Green",
                        shape = BuyShape,
                        refData = refData,
                        text = $"{refData} V:{buyOrder.Volume:N2}",
                    }
                });
            }

            // The engine updates its levels from the bar range and then places orders against the
            // current PNL state; those orders are first tested for fills on the next bar.
            engine.Feed(bucket.Low, bucket.High);
            engine.Execute(pnlEngine);

            charts[Volumes].Add(new ChartContent { Id = bucket.DateTime, Value = pnlEngine.Position });

            AddNewChartPoint(OSLevels, engine, bucket, engine.CurrentOSLevel);
            AddNewChartPoint(Extremes, engine, bucket, engine.CurrentExtPrice);
            AddNewChartPoint(DCLevels, engine, bucket, engine.CurrentDCLevel);
            // Engine-requested close: the marker shows the position before the reset. The fee and
            // PNL are booked at the current mark, and each level position's minutes up to this bar
            // are recorded. Then the engine and the PNL engine are reset.
            if (engine.HasClosePosition)
            {
                chartDatas.Add(new ChartContent
                {
                    Id = bucket.DateTime,
                    Marker = new ChartMarker
                    {
                        time = new DateTimeOffset(bucket.DateTime).ToUnixTimeSeconds(),
                        position = "belowBar",
                        color = "Orange",
                        shape = CloseShape,
                        text = $"V:{pnlEngine.Position:N2}",
                    }
                });
                Fees[engine.Name] += Math.Abs(pnlEngine.Market * _fee);
                TotalPnls[engine.Name] += pnlEngine.Pnl;
                foreach (var lvlPos in engine.LevelPositions)
                {
                    var tt = CalculateMarketDuration(lvlPos.OpenTime, bucket.DateTime);
                    PositionDuration[engine.Name].Add(tt);
                }
                engine.Reset(false);
                pnlEngine.Reset();
            }
        }

        private void AddNewChartPoint(string name, AlphaDualEngine engine, Bucket bucket, double currentLevel)
        {
            ChartDatas[engine.Name][name].Add(new ChartContent { Id = bucket.DateTime, Value = currentLevel, Symbol = name });
        }

        /// <summary>
        /// On the same date it returns plain elapsed minutes. Across dates it adds the minutes from
        /// open time to MarketClose and from MarketOpen to close time, and days in between add
        /// nothing. Example with 09:00–17:00: open at 16:00 and close next day at 10:00 give 60 +
        /// 60 = 120.
        /// </summary>
        public double CalculateMarketDuration(DateTime openTime, DateTime closeTime)
        {
            // Check if open and close times are on the same date
            if (openTime.Date == closeTime.Date)
            {
                // Calculate duration directly if on the same day

                return (closeTime - openTime).TotalMinutes;
            }
            else
            {
                // Calculate duration across multiple days

                // Calculate duration on the opening day
                var durationOnOpeningDay = (MarketClose - openTime.TimeOfDay).TotalMinutes;

                // Calculate duration on the last day before closing
                var durationOnLastDay = (closeTime.TimeOfDay - MarketOpen).TotalMinutes;

                // Total duration is the sum of durations on all parts
                return durationOnOpeningDay + durationOnLastDay;
            }
        }
    }
}
