/*
 * Hosts the mobile shell and shows whatever fragment the navigator hands it. On init it marks
 * itself busy and publishes its injected navigator on ServiceHolder. On the first render it loads
 * nodes if none exist, takes the first fragment from the navigator, starts the streams and clears
 * the busy state. Later fragments arrive through Navigate.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using SeldaTia.Component.Containers;

namespace SeldaTia.Component.Pages.Mobile.Home {
    public partial class MobileLayout : Shared.CustomPage {
        #region Fields

        RenderFragment? currentFragment;

        #endregion Fields

        #region Properties

        [Inject]
        MobileUINavigator navigator { get; set; } = null!;

        #endregion Properties

        #region Methods

        void OnSwipeEnd(SwipeEventArgs swipeEvent) {
        }

        /// <summary>
        /// Startup runs only once. IsBusy stays set until nodes, the first fragment and the streams
        /// are all in place.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender) {
            base.OnAfterRender(firstRender);
            if (firstRender) {
                // Routed on its own (/mobile/dashboard), no dock has loaded the nodes yet.
                if (!Provider.Nodes.Any())
                    await Provider.InitializeNodes(false);
                currentFragment = await navigator.Init(this);
                await Provider.InitializeStreams();
                IsBusy = false;
                await InvokeAsync(StateHasChanged);

            }
        }

        public override Task UpdateUI() => navigator.UpdateUI();

        protected override void OnInitialized() {
            IsBusy = true;
            ServiceHolder.MobileNav = navigator;
            base.OnInitialized();
        }

        /// <summary>
        /// Sets the new fragment after a 100 ms pause. InvokeAsync moves the re-render back onto
        /// the component's dispatcher.
        /// </summary>
        public async void Navigate(RenderFragment fragment) {
            await Task.Delay(100);
            currentFragment = fragment;
            await InvokeAsync(StateHasChanged);
        }

        #endregion Methods
    }
}
