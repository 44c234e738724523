/*
 * Shows the saved strategies as a dialog list, optionally limited to one category, and returns the
 * chosen strategy's full config. After the first render it loads the default configs to map
 * strategy type names to category names. It then fetches the strategy list and keeps each strategy
 * whose type maps to CategoryId, or every strategy when no category is given or the map is empty.
 * Selecting a strategy fetches its config and closes the dialog with it, while going back closes
 * the dialog with a marker string instead. Deleting asks for confirmation, unregisters and deletes
 * the strategy, then removes it from the local list.
 */
using Lanrafen.Model.Configs;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Strategies
{
    public partial class StrategyExistingSelectionPopup : ComponentBase
    {
        [Parameter] public string? CategoryId { get; set; }
        [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

        /// <summary>
        /// Loading runs only on the first render. Blazor does not re-render after OnAfterRender on
        /// its own, so StateHasChanged is called at the end to show the list and clear the busy
        /// state.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            if (!firstRender)
                return;

            var defaultsResponse = await _strategy.GetDefaultConfigs();
            // If the defaults request fails, the map is empty, and the next line then turns off
            // filtering.
            var typeToCategory = BuildTypeCategoryMap(defaultsResponse.Success ? defaultsResponse.Data : Array.Empty<StrategyConfig>());
            var includeAll = string.IsNullOrWhiteSpace(CategoryId) || typeToCategory.Count == 0;

            var response = await _strategy.ListStrategy();
            if (response.Success)
            {
                foreach (var strategy in response.Data)
                {
                    if (includeAll)
                    {
                        Strategies.Add(strategy);
                        continue;
                    }

                    // The type lookup ignores case because of the map's comparer, but the category
                    // must equal CategoryId exactly. For example, type "grid" matches a config
                    // named "Grid" mapped to "Trend", and is kept only when CategoryId is "Trend".
                    if (typeToCategory.TryGetValue(strategy.StrategyType, out var categoryName)
                        && categoryName == CategoryId)
                    {
                        Strategies.Add(strategy);
                    }
                }
            }

            isBusy = false;

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// When several configs share a type name, the first one wins. Configs whose category can't
        /// be resolved are skipped.
        /// </summary>
        private Dictionary<string, string> BuildTypeCategoryMap(IEnumerable<StrategyConfig> configs)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var config in configs)
            {
                var categoryName = ResolveCategoryName(config);
                if (string.IsNullOrWhiteSpace(categoryName))
                    continue;

                if (!map.ContainsKey(config.StrategyTypeName))
                    map[config.StrategyTypeName] = categoryName;
            }

            return map;
        }

        /// <summary>
        /// Returns empty when no CategoryId is set, so the map stays empty and everything is shown.
        /// A category set on the config comes first. Otherwise the first of the type's tags that
        /// any catalog category lists, ignoring case, gives that category's name.
        /// </summary>
        private string ResolveCategoryName(StrategyConfig config)
        {
            if (string.IsNullOrWhiteSpace(CategoryId))
                return string.Empty;

            if (!string.IsNullOrWhiteSpace(config.CategoryId))
                return config.CategoryId;

            foreach (var tag in Lanrafen.Model.App.StrategyCategoryCatalog.GetTags(config.StrategyTypeName))
            {
                var category = Categories.FirstOrDefault(category =>
                    category.Tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)));

                if (category is not null)
                    return category.Name;
            }

            return string.Empty;
        }

        /// <summary>
        /// Closes with the freshly fetched config, not the list entry. If the fetch fails, the
        /// dialog stays open with no message.
        /// </summary>
        private async Task SelectStrategy(StrategyData strategy)
        {
            if (strategy is null)
                return;

            var response = await _strategy.GetConfig(strategy.Id);
            if (!response.Success)
                return;

            MudDialog?.Close(DialogResult.Ok(response.Data));
        }

        private void OnStrategyKeyDown(KeyboardEventArgs args, StrategyData strategy)
        {
            // Enter and Space select, matching click. The task is discarded, so the handler does
            // not wait for it.
            if (args.Key == "Enter" || args.Key == " ")
                _ = SelectStrategy(strategy);
        }

        private async Task OnDeleteClick(MouseEventArgs args, StrategyData strategy)
        {
            if (strategy is null)
                return;

            var confirmed = await _dialog.ShowMessageBox(
                title: "Delete Strategy",
                message: $"Delete {strategy.Name}?",
                yesText: "Delete",
                cancelText: "Cancel");

            // The message box returns a nullable bool. Dismissing it without choosing counts as
            // cancel.
            if (confirmed != true)
                return;

            // The results of these calls aren't checked, so the entry leaves the list and the
            // success snackbar shows either way.
            await _strategy.UnregisterStrategy(strategy.Id);
            await _strategy.DeleteStrategy(strategy.Id);

            Strategies.Remove(strategy);
            await InvokeAsync(StateHasChanged);

            _snackbar.Add($"Deleted {strategy.Name}.", Severity.Success);
        }

        private void OnBackRequested()
        {
            // The marker string lets the caller tell a back request apart from a selected config.
            MudDialog?.Close(DialogResult.Ok(BackResult));
        }

        /// <summary>
        /// Strategies are sorted by type, then by name, and grouped by type. Null or empty types
        /// are grouped under "Other".
        /// </summary>
        private IEnumerable<IGrouping<string, StrategyData>> GroupedStrategies =>
            Strategies
                .OrderBy(strategy => strategy.StrategyType)
                .ThenBy(strategy => strategy.Name)
                .GroupBy(strategy => string.IsNullOrWhiteSpace(strategy.StrategyType)
                    ? "Other"
                    : strategy.StrategyType);
        private const string BackResult = "__back__";
        private readonly List<StrategyData> Strategies = new();
        /// <summary>
        /// Stays true until first-render loading finishes.
        /// </summary>
        private bool isBusy = true;
        [Inject] private ISnackbar _snackbar { get; set; } = null!;
        [Inject] private IDialogService _dialog { get; set; } = null!;
        [Inject] private IStrategyEngine _strategy { get; set; } = null!;
        private static readonly IReadOnlyList<Lanrafen.Model.App.StrategyCategory> Categories =
            Lanrafen.Model.App.StrategyCategoryCatalog.Categories;
    }
}
