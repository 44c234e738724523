/*
 * Shows the strategy containers of one strategy type at a time and lets the user start, stop or
 * toggle them. On the first render it fills the static type list from the engine if it is empty
 * and selects the alphabetically first type. Refresh then loads that type's containers through the
 * stream engine. Because the type list and current type are static, later instances skip the
 * listing and reopen on the last chosen type.
 */
namespace SeldaTia.Component.Pages.Mobile.Home {
    using Lanrafen.Model.Core;
    using Microsoft.AspNetCore.Components;
    using MudBlazor;
    using SeldaTia.Component.Containers;
    using SeldaTia.Component.Interfaces;
    using SeldaTia.Component.Pages.Mobile.Strategy;
    public partial class StrategyTab : ComponentBase {
        #region Fields

        StrategyContainer[] Strategies = [];
        bool IsBusy = true;
        static string? CurrentStrategyType;
        static string[] StrategyTypes = [];

        #endregion Fields

        #region Properties

        /// <summary>
        /// The container calls go through this view of the injected engine, which must also
        /// implement IStreamStrategyEngine because `as` gives null otherwise.
        /// </summary>
        IStreamStrategyEngine _streamStrat => _stratEngine as IStreamStrategyEngine;

        [Inject]
        MobileUINavigator _mobileNav { get; set; } = null!;

        [Inject]
        IStrategyEngine _stratEngine { get; set; } = null!;

        #endregion Properties

        #region Methods

        /// <summary>
        /// A running container shows Success, or Warning when IsTimerQue is set. A stopped
        /// container shows Default.
        /// </summary>
        MudBlazor.Color GetColor(StrategyContainer container) {
            if (container.IsRunning) {
                if (!container.IsTimerQue)
                    return Color.Success;
                else
                    return Color.Warning;
            } else
                return Color.Default;
        }

        protected override async void OnAfterRender(bool firstRender) {
            base.OnAfterRender(firstRender);
            if (firstRender) {
                if (StrategyTypes.Length == 0) {
                    var response = await _stratEngine.ListStrategy();
                    if (response.Success) {
                        // For example, listed types B, A, B become [A, B], and A becomes the
                        // current type.
                        StrategyTypes = response.Data
                            .Select(x => x.StrategyType)
                            .Distinct()
                            .OrderBy(x => x)
                            .ToArray();
                        CurrentStrategyType = StrategyTypes.FirstOrDefault();
                    }
                }
                await Refresh();
                IsBusy = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        public async void LoadStrategyData(string strategyType) {
            // Choosing the type already shown does nothing, so no reload happens.
            if (strategyType == CurrentStrategyType) return;
            CurrentStrategyType = strategyType;
            IsBusy = true;
            await Refresh();
            IsBusy = false;
            await InvokeAsync(StateHasChanged);
        }

        public async Task Refresh() {
            // If no type was chosen, for example because listing failed, nothing loads. A null
            // result keeps the previous containers.
            if (string.IsNullOrWhiteSpace(CurrentStrategyType)) return;
            var container = await _streamStrat.GetStrategyContainerViaType(CurrentStrategyType);
            if (container is not null) {
                Strategies = container;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Groups the matches by type, so hits of types X, X, Y give X with two entries and Y with
        /// one. A failed search gives an empty dictionary.
        /// </summary>
        async Task<Dictionary<string, StrategyData[]>> OnSearch(string searchText) {
            IsBusy = true;
            var listStratResp = await _stratEngine.Search(searchText);
            IsBusy = false;
            await InvokeAsync(StateHasChanged);
            if (listStratResp.Success) {
                return listStratResp.Data
                   .GroupBy(x => x.StrategyType)
                   .ToDictionary(x => x.Key, x => x.ToArray());
            }
            return [];
        }

        void SelectedItem(string id) {
            var dict = new Dictionary<string, object?>() { { "Id", id } };
            // Opens the strategy page with the id passed as its Id parameter.
            _mobileNav.Navigate<MobileStrategy>(dict);
        }

        async void StopStrategy(StrategyContainer container) {
            await _streamStrat.StopStrategy(container.Id);
        }

        async void StartStrategy(StrategyContainer container, Side side) {
            // The side is set on the container before the container is handed to the engine.
            container.Side = side;
            await _streamStrat.StartStrategy(container);
        }


        /// <summary>
        /// Buy and sell flip independently, and the container counts as running while either flag
        /// is on. It is still sent through StartStrategy when both flags end off.
        /// </summary>
        async void ToggleBuy(StrategyContainer container) {
            container.BuyActive = !container.BuyActive;
            container.IsRunning = container.BuyActive || container.SellActive;
            container.Side = Side.Buy;
            await _streamStrat.StartStrategy(container);
        }

        async void ToggleSell(StrategyContainer container) {
            container.Side = Side.Sell;
            container.SellActive = !container.SellActive;
            container.IsRunning = container.BuyActive || container.SellActive;
            await _streamStrat.StartStrategy(container);

        }

        #endregion Methods
    }
}
