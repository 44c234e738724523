/*
 * Searches every combination of active instruments of size PairLength for a cointegration
 * relation. It loads 60-unit price buckets, optionally holds back the last OffSampleDataDays as an
 * out-of-sample table, and fits a Johansen model per group in parallel. Only groups whose first
 * max-eigen statistic beats its 99% critical value are kept, with crossings, PnL and SNR added.
 * RunTest drives the search and swaps the result into UITable, while isBusy is shared: RunTest
 * sets it, Cancel clears it and each parallel group checks it. SelectSymbols and AddStrategy take
 * a comma-separated symbol list and map it back to Instruments by Symbol.
 */
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.StrategyEdits;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.Tests.Cointegration
{
    public partial class JohansonSearchComponent : ComponentBase, IDisposable
    {
        /// <summary>
        /// Set by Dispose so RunTest skips its final re-render once the component is gone.
        /// </summary>
        private bool _isDisposed = false;
        #region Injection
        [Inject] IHistoryEngine _history { get; set; }
        [Inject] IStrategyEngine _strategy { get; set; }
        [Inject] IDialogService _dialog { get; set; }
        [Inject] ISnackbar _snack { get; set; }

        #endregion
        /// <summary>
        /// Starting table only; RunTest replaces it with the table CreateSearchTask builds.
        /// </summary>
        private UIDataTable<double> UITable = new UIDataTable<double>(["Halflife", "Eigen Value", "Test Stat", "Crit99", "Crossings", "PNL", "OffSample Crossing", "Offsample PNL"]);
        #region Page Settings
        [Parameter] public int BucketSize { get; set; }
        /// <summary>
        /// Scales the rolling standard deviation into the entry band used by CalculatePnL; for
        /// example 2 with a deviation of 0.5 requires the spread to sit more than 1 away from its
        /// mean.
        /// </summary>
        [Parameter] public double OffsetMultiplier { get; set; }
        /// <summary>
        /// Group size passed to GetCombinations; 3 active instruments with a length of 2 give 3
        /// groups.
        /// </summary>
        [Parameter] public int PairLength { get; set; }
        /// <summary>
        /// Days before End held out for out-of-sample checks; 0 or less keeps all data in-sample.
        /// </summary>
        [Parameter] public int OffSampleDataDays { get; set; }
        [Parameter] public JohansonParameter JohansonParameter { get; set; }
        [Parameter] public DateTime? Start { get; set; }
        [Parameter] public DateTime? End { get; set; }
        [Parameter] public ObservableList<InstrumentConfig> Instruments { get; set; }

        /// <summary>
        /// Read from the parallel search threads, so clearing it stops groups that have not yet
        /// started.
        /// </summary>
        private bool isBusy;
        private string Status;
        private const string JohansonSearchTest = nameof(JohansonSearchTest);
        #endregion
        public void Dispose()
        {
            _isDisposed = true;
        }
        /// <summary>
        /// Start and End must both be set, because their Value is read without a check. The symbol
        /// limit is tested before isBusy is raised, so a rejected run never marks the page busy.
        /// </summary>
        public async void RunTest()
        {
            var configs = Instruments.Where(x => x.IsActive).ToArray();
            if (configs.Length > 100)
            {
                _snack.Add("Max 100 symbols allowed",Severity.Error);
                return;
            }
            isBusy = true;
            //Get Data
            JohansonParameter.UseLogPrices = true;
            JohansonParameter.UseFastFraction = false;
            JohansonParameter.UseKF = false;
            var table = await CreateSearchTask(configs, JohansonParameter, PairLength, OffSampleDataDays, OffsetMultiplier, Start.Value, End.Value);
            // A null result keeps the previously shown table.
            if (table != null)
                UITable = table;
            
            isBusy = false;
            // The await above can outlast the component, so the render is skipped after Dispose.
            if (_isDisposed)
                return;

            await InvokeAsync(StateHasChanged);
        }
        /// <summary>
        /// Groups already being fitted still finish, and CreateSearchTask still returns the rows
        /// collected so far.
        /// </summary>
        public void Cancel()
        {
            isBusy = false;
            return;
        }
        /// <summary>
        /// Legs are built in Instruments order, not row order, then placed on the first default
        /// config whose type name is JohansonStrategy before the edit dialog opens. A message
        /// appears only when the dialog is confirmed and returns a StrategyConfig.
        /// </summary>
        private async void AddStrategy(string row)
        {
            // Splitting on commas with trimming matches the ", " separator of the labels
            // CreateSearchTask builds.
            var symbols = row.Split(',',StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var insConfig = new List<LegConfig>();
            foreach (var ins in Instruments)
            {
                if (symbols.Contains(ins.Symbol))
                    insConfig.Add(new(ins));
            }
            var configs = await _strategy.GetDefaultConfigs();
            var config = configs.Data.FirstOrDefault(x => x.StrategyTypeName == "JohansonStrategy");
            
            config.Legs = insConfig;
            DialogParameters param = new () { ["StrategyConfig"] = config};
            IDialogReference dialog = await _dialog.ShowAsync<EditStrategyPage>("Add Strategy", param);
            DialogResult t =await dialog.Result;

            if (!t.Canceled)
            {
                if (t.Data is StrategyConfig conf)
                {
                    _snack.Add("New strategy registered " + conf.Name, Severity.Success);
                }
            }
        }
        /// <summary>
        /// Every instrument not named in the row is switched off, so the next RunTest searches
        /// exactly the listed symbols.
        /// </summary>
        private void SelectSymbols(string row)
        {
            var symbols = row.Split(',',StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var ins in Instruments)
            {
                ins.IsActive = symbols.Contains(ins.Symbol);
            }
            // Called once, after all IsActive flags have been changed.
            Instruments.CompleteUpdate();
            _snack.Add("Symbols Seleted \n" + row, Severity.Normal);
        }
        #region Read Data
        /// <summary>
        /// Loads history, splits it by date, then fits each combination on a worker thread. Only
        /// groups that pass the 99% test add a row, and the result table is returned with a summary
        /// comment.
        /// </summary>
        private async Task<UIDataTable<double>?> CreateSearchTask(InstrumentConfig[] configs, JohansonParameter parameter, int pairlength, int offSampleDays, double offsetMultiplier, DateTime start, DateTime end)
        {
            // Nine headers, in the same order as the values added for each passing group.
            var table = new UIDataTable<double>(["Halflife", "Eigen Value", "Test Stat", "Crit99", "Crossings", "PNL", "SNR", "OffSample Crossing", "Offsample PNL"]);
            Status = "Loading Data";
            await InvokeAsync(StateHasChanged);
            var request = new HistoryRequest()
            {
                Start = start,
                End = end,
                Bucket = 60,
                Configs = configs
            };
            var response = await _history.GetPriceBuckets(request);
            // A failed response falls back to an empty array instead of throwing.
            var priceBucket = response.Success ? response.Data : [];
            MatrixTable matTable=null;
            MatrixTable offTable=null;
            if (offSampleDays>0)
            {
                // With End at the 31st and 5 days held out, the cut is the 26th at the same time;
                // buckets at or before it are in-sample and later ones are off-sample.
                DateTime lastDate = end.AddDays(-offSampleDays);
                var fullTable = priceBucket.Where(x=>x.DateTime <= lastDate).ToArray();
                var offSampleTable = priceBucket.Where(x=>x.DateTime > lastDate).ToArray();
                offTable = new MatrixTable(offSampleTable);
                matTable = new MatrixTable(fullTable);
            }
            else
            {
                matTable = new MatrixTable(priceBucket);
            }

            Status = "Running Calculation";
            await InvokeAsync(StateHasChanged);
            // Combinations are produced lazily as Parallel.ForEach pulls them.
            var combination = GetCombinations(configs,pairlength);
            int totalCombo = 0;
            int pass = 0;
            // Uses half the logical cores, but always at least one thread. It runs off the
            // component's context, so Cancel can clear isBusy while it runs.
            await Task.Run(() => Parallel.ForEach(combination,new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1,Environment.ProcessorCount/2) },group =>
            {
                if (!isBusy)
                    return;
                totalCombo++;
                Dictionary<string, List<Bucket>> priceData = [];
                List<string> symbols = [];
                foreach (var ins in group)
                {
                    // An instrument with no column is skipped silently, so a group can hold fewer
                    // symbols than pairlength; any column under 10 buckets drops the whole group.
                    if (matTable.Columns.TryGetValue(ins.Identifier, out var col))
                    {
                        if (col.Count<10)
                        {
                            priceData.Clear();
                            return;
                        }
                        priceData.Add(ins.Identifier,col);
                        symbols.Add(ins.Symbol);
                    }
                }
                if (priceData.Count==0)
                    return;
                // Sorting makes the same set of symbols always give the same label.
                var label = string.Join(", ",symbols.OrderBy(x=>x));
                // Flattens just this group's columns back into its own matrix, so the fit sees
                // only these instruments.
                var mtable = new MatrixTable(priceData.Values.SelectMany(x => x).ToList());


                var model = JohansenHelper.EstimateRegime(parameter,mtable);

                if (model == null || model.Weights.Length==0)
                    return;
                var diag = JohansenHelper.GetDiagnostics(parameter, mtable);
                // Index 0 reads the first statistic, and critical-value columns 0, 1 and 2 are
                // taken as the 90, 95 and 99 percent levels.
                int eigenIdx = 0;
                // Missing diagnostics give NaN, and any comparison with NaN is false, so such a
                // group fails the test below.
                var testStat = diag?.MaxEigenStats is not null && diag.MaxEigenStats.Length > eigenIdx ? diag.MaxEigenStats[eigenIdx] : double.NaN;
                var critical99 = diag?.MaxEigenCriticalValues is not null && diag.MaxEigenCriticalValues.GetLength(0) > eigenIdx ? diag.MaxEigenCriticalValues[eigenIdx, 2] : double.NaN;
                var critical95 = diag?.MaxEigenCriticalValues is not null && diag.MaxEigenCriticalValues.GetLength(0) > eigenIdx ? diag.MaxEigenCriticalValues[eigenIdx, 1] : double.NaN;
                var critical90 = diag?.MaxEigenCriticalValues is not null && diag.MaxEigenCriticalValues.GetLength(0) > eigenIdx ? diag.MaxEigenCriticalValues[eigenIdx, 0] : double.NaN;
                var eigenValue = diag?.EigenValues is not null && diag.EigenValues.Length > eigenIdx ? diag.EigenValues[eigenIdx] : double.NaN;

                var result = new JohansonResult(label)
                {
                    Name = label,
                    EigenVector = model.Weights,
                    EigenValue = eigenValue,
                    HalfLife = model.HalfLife,
                    TestStat = testStat,
                    CriticalValue90 = critical90,
                    CriticalValue95 = critical95,
                    CriticalValue99 = critical99
                };
                if (result.TestStat > result.CriticalValue99)
                {
                    // The spread series comes from applying the fitted weights to this group's
                    // in-sample matrix.
                    var priceDatas = JohansenHelper.GetPrice(mtable,result).Values.ToArray();
                    int crossings = GetCrossings(result.HalfLife, [.. priceDatas]);
                    var pnl = CalculatePnL(result.HalfLife,priceDatas,offsetMultiplier);
                    var snr = CalculateSNR(priceDatas);
                    var offPNL = 0d;
                    var offCross = 0d;
                    if (offTable != null)
                    {
                        // The weights and half-life fitted in-sample are reused unchanged on the
                        // held-out data.
                        var offresult = CalculateOffSample(mtable.Columns.Keys.ToArray(),offTable,result,offsetMultiplier);
                        offCross = offresult.Item1;
                        offPNL = offresult.Item2;
                    }
                    // Many worker threads add rows at once, so adds to the shared table are
                    // serialized.
                    lock (table)
                        table.Add(label,[Math.Round(result.HalfLife,3),Math.Round(result.EigenValue,3), Math.Round(result.TestStat,3), result.CriticalValue99,crossings,pnl,snr,offCross,offPNL]);
                }
            }));
            table.Comment = $" Total Combo {totalCombo} Total Pass {pass} Row Count {matTable.Rows.Count}";
            return table;
        }
        /// <summary>
        /// Returns (crossings, pnl) for the held-out period, or (0, 0) when no key has a column or
        /// any column has fewer than 10 buckets.
        /// </summary>
        private static (double,double) CalculateOffSample(string[] keys, MatrixTable offTable, JohansonResult johansonResult, double offsetMultiplier)
        {
            Dictionary<string, List<Bucket>> priceData = [];
            foreach (var key in keys)
            {
                if (offTable.Columns.TryGetValue(key, out var col))
                {
                    if (col.Count < 10)
                    {
                        priceData.Clear();
                        break;
                    }
                    priceData.Add(key, col);
                }
            }
            if (priceData.Count !=0 )
            {
                var priceDatas = JohansenHelper.GetPrice(new(priceData.Values.SelectMany(x => x).ToList()), johansonResult);
                var crossings = GetCrossings(johansonResult.HalfLife, priceDatas.Values.ToArray());
                // The half-life is truncated here, so 12.7 becomes 12 and trading starts after 12
                // values, whereas in-sample needs 13.
                var pnl = CalculatePnL((int)johansonResult.HalfLife, priceDatas.Values.ToArray(),offsetMultiplier);
                return ( crossings,pnl );
            }
            return (0,0);
        }
        /// <summary>
        /// Compares each value with the mean of all values so far, not a rolling window, once at
        /// least halfLife values exist. Direction starts at 0, so the first move off the mean
        /// counts; with halfLife 2, the series 1, 3, 1 gives means 2 and 1.667 and 2 crossings.
        /// Values equal to the mean change nothing.
        /// </summary>
        private static int GetCrossings(double halfLife,double[] priceData)
        {
            int crossings = 0;
            int direction = 0;
            List<double> hist = [];
            for (int i = 0; i < priceData.Length; i++)
            {
                var single = priceData[i];
                hist.Add(single);
                if (hist.Count < halfLife)
                    continue;

                var mean = hist.Average();
                if (mean < single)
                {
                    if (direction <= 0)
                    {
                        direction = 1;
                        crossings++;
                    }
                }
                else if (mean > single)
                {
                    if (direction >= 0)
                    {
                        direction = -1;
                        crossings++;
                    }
                }
            }
            return crossings;
        }
        /// <summary>
        /// Uses the expanding mean and population deviation of absolute spreads. It enters when the
        /// spread leaves the band and exits only on a move beyond the band on the other side, then
        /// goes flat. Size is 10000 divided by the entry spread, so buying at 2 (size 5000) and
        /// exiting at 2.5 adds 2500. A position still open at the end is ignored.
        /// </summary>
        private static double CalculatePnL(double halfLife,double[] priceData, double offsetMultiplier)
        {
            double pnl = 0;
            double bid = 0;
            double ask = 0;
            double sellSize = 0;
            double bidSize = 0;
            Side side = Side.Undefined;
            List<double> hist = [];
            
            for (int i = 0; i < priceData.Length; i++)
            {
                double absSpread = Math.Abs(priceData[i]);
                var mult = 10000d / absSpread;
                hist.Add(absSpread);
                if (hist.Count < halfLife)
                    continue;
                var mean = hist.Average();
                var stdDev = Math.Sqrt(hist.Sum(x => Math.Pow(x - mean, 2)) / hist.Count);
                var offset = offsetMultiplier * stdDev;
                if (mean < absSpread)
                {
                    // Inside the band nothing happens, neither entry nor exit.
                    if (absSpread - mean <= offset)
                        continue;
                    if (side == Side.Undefined)
                    {
                        ask = absSpread;
                        side = Side.Sell;
                        sellSize= mult;
                    }
                    else if(side== Side.Buy)
                    {
                        side = Side.Undefined;
                        pnl += (absSpread - bid)* bidSize;
                    }
                }
                else if (mean > absSpread)
                {
                    if (mean - absSpread <= offset)
                        continue;
                    if (side == Side.Undefined)
                    {
                        bid = absSpread;
                        side = Side.Buy;
                        bidSize = mult;
                    }
                    else if (side == Side.Sell)
                    {                        
                        side = Side.Undefined;
                        pnl += (ask-absSpread) * sellSize;
                    }
                }
            }
            return Math.Round(pnl);
        }
        /// <summary>
        /// Divides the mean square by the sample variance (MathNet uses n-1), takes log10 and
        /// scales by 10000. For 1 and 3 that is 5 over 2, giving 3979.4000867.
        /// </summary>
        private static double CalculateSNR(double[] priceData)
        {
            double stdDev = MathNet.Numerics.Statistics.Statistics.StandardDeviation(priceData);
            double numerator = priceData.Select(val => Math.Pow(val, 2)).Sum()/ priceData.Length;
            double denominator = Math.Pow(stdDev, 2);
            return Math.Round(10000 * Math.Log10(numerator / denominator),7);
        }
        #endregion
        #region Math funcs
        /// <summary>
        /// Each item is paired with combinations of the items after it, so order is kept and
        /// nothing repeats; A, B, C with a count of 2 give AB, AC and BC. A count above the item
        /// count yields nothing.
        /// </summary>
        static IEnumerable<IEnumerable<T>> GetCombinations<T>(IEnumerable<T> items, int count)
        {
            int i = 0;
            foreach (var item in items)
            {
                if (count == 1)
                    yield return [item];
                else
                {
                    foreach (var result in GetCombinations(items.Skip(i + 1), count - 1))
                        yield return new[] { item }.Concat(result);
                }

                // The position lets Skip(i + 1) hand the recursion only the later items.
                ++i;
            }
        }
        #endregion
    }
}
