/*
 * Builds treemap data from a portfolio PnL tree and passes it to the JavaScript function
 * "plotTreemap". Parameter changes and tab switches go through UpdateData. UpdateUI skips any
 * refresh within 15 seconds of the previous one. Both end in GenerateMap, which fetches the tree
 * for the container's subscriptions, refills four parallel lists for the current tab and sends
 * them with DivId. Entry i of labels, parents, values and absValues describes the same node, so
 * the lists must always grow together.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SeldaTia.Component.Pages.DockApp.Strategies
{
    public partial class TreemapChartComponent : ComponentBase
    {
        [Parameter] public WebContainer? WebContainer { get; set; }
        [Parameter] public string? CurrentTab { get; set; }
        [Parameter] public EventCallback<string> CurrentTabChanged { get; set; }

        /// <summary>
        /// Holds the tab last built, so OnParametersSet rebuilds only when the tab really changes.
        /// </summary>
        private string _lastTab;

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            if (CurrentTab != _lastTab)
            {
                _lastTab = CurrentTab;
                UpdateData();
            }
        }


        private void OnTabChanged(string tab)
        {
            // Setting _lastTab here means that when the parent echoes the same tab back through
            // the parameter, OnParametersSet does not rebuild a second time.
            CurrentTab = _lastTab = tab;
            UpdateData();
            CurrentTabChanged.InvokeAsync(tab);
        }

        private async void UpdateData()
        {
            if (WebContainer==null || CurrentTab == null || CurrentTab == "PortfolioTab") return;
            await  GenerateMap(WebContainer.Subscriptions);
        }

        public async Task UpdateUI()
        {
            if (CurrentTab == "PortfolioTab") return;
            // With lastUpdate starting at MinValue, the first call always passes; a call 10
            // seconds after a build returns early, and one 15 or more seconds after rebuilds.
            if ((DateTime.UtcNow - this.lastUpdate).TotalSeconds < 15) return;
            if (WebContainer == null || WebContainer.Subscriptions.Count == 0) return;
            await GenerateMap(WebContainer.Subscriptions);
            
        }

        [Inject] private IStrategyEngine _strategy { get; set; } = null!;
        [Inject] private IPlatformService _platform { get; set; } = null!;

        private string DivId = Helpers.UIHelper.CreateId();
        private readonly List<string> labels = new();
        private readonly List<string> parents = new();
        private readonly List<double> values = new();
        private readonly List<double> absValues = new();
        private IStreamStrategyEngine? StreamStrategy => this._strategy as IStreamStrategyEngine; 
        private DateTime lastUpdate=DateTime.MinValue;



        public async Task GenerateMap(List<string> sub)
        {
            // Stamped before the fetch is awaited, so an UpdateUI arriving mid-fetch is already
            // throttled.
            this.lastUpdate = DateTime.UtcNow;
            
            TreePnl? pnl = await this.StreamStrategy.GetTotalPortfolioPnlTree(sub.ToArray());
            if (pnl is null) return;
            labels.Clear();
            parents.Clear();
            absValues.Clear();
            values.Clear();
            // Any other tab leaves the lists empty, and the empty data is still sent to the plot.
            switch (CurrentTab)
            {
                case "GrossExp":
                    GenerateTreeMapData(pnl, x => x.Market, x => x.AbsMarket);
                    break;
                case "InstrumentTab":
                    Dictionary<string, double> insDict=new();
                    this.GeneratePnlMap(pnl,insDict);
                    // The flattened map hangs every symbol under one "Portfolio" root; symbols at
                    // +5 and -3 give the root a value of 2 and an absolute value of 8.
                    labels.Add("Portfolio");
                    parents.Add("");
                    values.Add(Math.Round(  insDict.Sum(x => x.Value), 2));
                    absValues.Add(Math.Round(insDict.Sum(x => Math.Abs(x.Value)), 2));
                    foreach (var kvp in insDict)
                    {
                        labels.Add(kvp.Key);
                        parents.Add("Portfolio");
                        values.Add(Math.Round(kvp.Value, 2));
                        absValues.Add(Math.Round(Math.Abs(kvp.Value), 2));
                    }
                    break;
                case "StrategyTab":
                    GenerateTreeMapData(pnl, x => x.Pnl, x => x.AbsPnl);
                    break;
            }

            _platform.InvokeJSVoid("plotTreemap", DivId, labels, parents, values, absValues);
        }

        /// <summary>
        /// Walks the tree depth-first, adding each unit node's Pnl under its Symbol, so one symbol
        /// held in several branches becomes a single total; non-unit nodes count only through their
        /// children.
        /// </summary>
        private void GeneratePnlMap(TreePnl? pnlMap, Dictionary<string, double> insDict)
        {
            foreach (var sp in pnlMap.SubPnls.Values)
            {
                if (sp.IsUnit)
                {
                    if(insDict.ContainsKey(sp.Symbol))
                        insDict[sp.Symbol] += sp.Pnl;
                    else
                        insDict[sp.Symbol] = sp.Pnl;
                }
                else
                {
                    GeneratePnlMap(sp, insDict);
                }
            }
        }
        /// <summary>
        /// Pre-order walk: the node is added first, then its children with their parent set to this
        /// node's id; the root's parent is the empty string.
        /// </summary>
        public void GenerateTreeMapData(TreePnl? treePnl, Func<TreePnl, double> valueSelector, Func<TreePnl, double> absValue, string parentName = "")
        {
            string id = treePnl.Symbol;
            // Parents refer to nodes by label, so a symbol seen before is prefixed with its
            // parent's id, e.g. "X" under "S1" becomes "S1 : X".
            if (labels.Contains(treePnl.Symbol))
            {
                id = parentName + " : " + treePnl.Symbol;
            }
            labels.Add(id);
            parents.Add(parentName);
            values.Add(Math.Round(valueSelector(treePnl), 2));
            absValues.Add(Math.Round(absValue(treePnl), 2));
            foreach (var subNode in treePnl.SubPnls.Values)
            {
                GenerateTreeMapData(subNode, valueSelector, absValue, id);
            }
        }

    }
}
