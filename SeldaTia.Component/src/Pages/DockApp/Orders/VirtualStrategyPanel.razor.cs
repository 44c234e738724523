/*
 * Dock panel that shows virtual strategies in a grid and keeps it current. OnLoaded fills the grid
 * from the stream engine, then subscribes to string id notifications and registers the grid id
 * with the grid-state provider; the subscription is kept with AddDisposable. Each notification
 * reloads that strategy: a missing one is removed from the grid, and a virtual one is added or
 * updated. Header and row menus open the edit and history dialogs or delete a strategy.
 */
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.Strategies;
using SeldaTia.Component.Pages.Shared;
using Lanrafen.Model.App;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Orders
{
    public partial class VirtualStrategyPanel : CustomPage, IStrategyDataHub
    {
        [Inject]
        GridStateProvider _gridState { get; set; }

        [Inject]
        private NodeFactory _factory { get; set; }

        [Inject]
        private IStrategyEngine _strategy { get; set; }

        [Inject]
        private IDialogService _dialog { get; set; }

        /// <summary>
        /// Null when the strategy engine does not implement the stream interface; loading, updates
        /// and stopping all go through it.
        /// </summary>
        private IStreamStrategyEngine _streamEngine => _strategy as IStreamStrategyEngine;

        private UIGrid<StrategyContainer> grid;

        /// <summary>
        /// Builds a new list on each read.
        /// </summary>
        private List<GridMenuItem> HeaderMenus => new()
        {
            new("Edit Panel", ShowEditPanel),
            new("Show all orders", StrategyHistoryAction),
        };

        private List<GridMenuItem> RowMenuItems => new()
        {
            new("Edit Virtual Order", QuickEditAction),
            new("Delete Virtual Order", StrategyDeleteAction),
        };

        public override async void OnLoaded()
        {
            base.OnLoaded();

            // The grid is filled before the subscription is made, so later notifications apply to
            // rows already loaded.
            var virtuals = await _streamEngine.GetVirtualStrategies();

            await grid.SetData(virtuals);

            var disposable = await _factory.Subscribe<string>(OnQuickStrategyUpdate, nameof(OnQuickStrategyUpdate));

            _gridState.SubscribeStrategy(grid.Id);

            AddDisposable(disposable);
        }

        public async Task OnQuickStrategyUpdate(string id)
        {
            var result = await _streamEngine.GetStrategyContainer(id);

            if (result is null)
            {
                await grid.Remove(id);

                return;
            }

            // Containers that are not virtual are ignored here.
            if (result.VirtualStrategy)
                await grid.AddUpdateData(result);

        }

        private async void StopAction(string id)
        {
            var data = await grid.GetData(id);

            //Shows spinner
            data.IsRunning = false;

            // The row is updated before the engine call, so the grid shows the stopped state
            // before stopping finishes.
            await grid.UpdateData([data]);

            //run functions
            await _streamEngine.StopStrategy(id);
        }

        public override async Task UpdateLayoutSettings()
        {

            var data = WebContainer;

            // The grid's saved layout is stored on WebContainer as UIGridConfig.
            var result = await grid.SaveState();

            data.UIGridConfig = result;
        }

        private async void QuickEditAction(string id)
        {
            var data = await grid.GetData(id);

            var parameters = new DialogParameters()
            {
                { nameof(QuickEditPopup.Container), data },
            };

            var options = new DialogOptions()
            {
                FullScreen = false,
                FullWidth = false,
                MaxWidth = MaxWidth.Large,
                Position = DialogPosition.BottomRight
            };

            // Opens a non-fullscreen dialog at the bottom right with the row's container passed in
            // as the Container parameter.
            await _dialog.ShowAsync<QuickEditPopup>("Edit", parameters, options);
        }

        private async void StrategyDeleteAction(string id)
        {
            var data = await grid.GetData(id);

            // An id with no row does nothing; otherwise the row leaves the grid before the engine
            // unregisters the strategy.
            if (data != null)
            {
                await grid.Remove(id);
                await _strategy.UnregisterStrategy(id);
            }
        }

        private async void StrategyHistoryAction()
        {
            await _dialog.ShowAsync<VirtualStrategyHistoryPopup>();
        }

        private void ShowEditPanel()
        {
            this.EditTabAction(_dialog, grid);
        }
    }

}
