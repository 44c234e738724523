/*
 * Loads the engine's default strategy configurations once after the first render, keeps those
 * matching the requested category, and turns each into a card with display name, description,
 * group and recommendation flag. Cards are exposed grouped by group key for rendering. Picking a
 * card closes the dialog with the template's clone as data, while going back closes it with a
 * sentinel string, so the caller has to inspect the result data's type.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Text;

namespace SeldaTia.Component.Pages.DockApp.Strategies;

public partial class StrategyTemplateSelectionPopup : ComponentBase
{
    /// <summary>
    /// Returned as dialog data instead of a StrategyConfig so the caller can tell a back request
    /// from a selection.
    /// </summary>
    private const string BackResult = "__back__";

    [Parameter]
    public string CategoryId { get; set; } = string.Empty;

    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    [Inject]
    private IStrategyEngine _strategy { get; set; } = default!;

    private readonly List<TemplateCard> Templates = new();
    /// <summary>
    /// Stays true until the load attempt ends, then is cleared whether or not the response
    /// succeeded.
    /// </summary>
    private bool isBusy = true;

    private static readonly IReadOnlyList<StrategyCategory> Categories = StrategyCategoryCatalog.Categories;
    /// <summary>
    /// Looked up by exact StrategyTypeName with the default case-sensitive comparer; a hit replaces
    /// all four derived card values.
    /// </summary>
    private static readonly Dictionary<string, TemplateOverride> TemplateOverrides = new()
    {
        ["KalmanMarketMakerStrategy"] = new("Adaptive market maker", "Use when you want dynamic quoting with inventory control.", "Market Making", true),
        ["CointegratedStrategy"] = new("Cointegration spread trader", "Use for statistically linked pairs or baskets.", "Mean Reversion", true),
        ["MomentumStrategy"] = new("Momentum trend follower", "Use for directional moves with clear trend signals.", "Momentum", true)
    };

    protected override async void OnAfterRender(bool firstRender)
    {
        // Loading only on the first render keeps Templates from being filled again on later
        // renders.
        if (!firstRender) return;

        var response = await _strategy.GetDefaultConfigs();
        if (response.Success)
        {
            var cards = response.Data
                .Where(config => IsCategoryMatch(config))
                .OrderBy(config => config.StrategyTypeName)
                .Select(BuildTemplateCard);

            Templates.AddRange(cards);
        }

        isBusy = false;
        // The render has already finished, so a re-render must be requested explicitly to show the
        // cards or the empty state.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// An empty CategoryId shows every template; otherwise a config's own CategoryId decides, and
    /// only without one is a category derived from its tags.
    /// </summary>
    private bool IsCategoryMatch(StrategyConfig config)
    {
        if (string.IsNullOrWhiteSpace(CategoryId)) return true;

        if (!string.IsNullOrWhiteSpace(config.CategoryId))
            return string.Equals(config.CategoryId, CategoryId, StringComparison.OrdinalIgnoreCase);

        return string.Equals(ResolveCategoryName(config), CategoryId, StringComparison.OrdinalIgnoreCase);
    }

    private TemplateCard BuildTemplateCard(StrategyConfig config)
    {
        var internalName = config.StrategyTypeName;
        var displayName = ToDisplayName(internalName);
        var description = string.IsNullOrWhiteSpace(config.Description)
            ? "Template for quick configuration."
            : config.Description;
        var group = ResolveGroup(config);
        var isRecommended = false;

        if (TemplateOverrides.TryGetValue(internalName, out var templateOverride))
        {
            displayName = templateOverride.DisplayName;
            description = templateOverride.Description;
            group = templateOverride.Group;
            isRecommended = templateOverride.IsRecommended;
        }

        return new TemplateCard(config, internalName, displayName, description, group, isRecommended);
    }

    /// <summary>
    /// Prefers the first tag, in the selected category's tag order, that the strategy also has.
    /// With category tags [A, B] and strategy tags [B, C], this gives B; without a matching
    /// category it gives C's list head, B, or "Other" when there are no tags.
    /// </summary>
    private string ResolveGroup(StrategyConfig config)
    {
        var category = Categories.FirstOrDefault(c => string.Equals(c.Name, CategoryId, StringComparison.OrdinalIgnoreCase));
        var tags = StrategyCategoryCatalog.GetTags(config.StrategyTypeName);

        if (category is not null)
        {
            foreach (var tag in category.Tags)
            {
                if (tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)))
                    return tag;
            }
        }

        return tags.FirstOrDefault() ?? "Other";
    }

    /// <summary>
    /// The first strategy tag belonging to any catalog category decides, taking that category in
    /// catalog order; if none matches, "Execution / Utilities" is returned when it exists in the
    /// catalog, else an empty string.
    /// </summary>
    private string ResolveCategoryName(StrategyConfig config)
    {
        if (config is null) return string.Empty;

        if (!string.IsNullOrWhiteSpace(config.CategoryId)) return config.CategoryId;

        var tags = StrategyCategoryCatalog.GetTags(config.StrategyTypeName);
        foreach (var tag in tags)
        {
            var category = Categories.FirstOrDefault(c => c.Tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)));
            if (category is not null)
                return category.Name;
        }

        return Categories.FirstOrDefault(c => string.Equals(c.Name, "Execution / Utilities", StringComparison.OrdinalIgnoreCase))?.Name ?? string.Empty;
    }

    /// <summary>
    /// Inserts a space only where an uppercase letter follows a lowercase one, so
    /// "MomentumStrategy" becomes "Momentum Strategy" but "RSIStrategy" stays unchanged.
    /// </summary>
    private static string ToDisplayName(string rawName)
    {
        if (string.IsNullOrWhiteSpace(rawName)) return "Strategy template";

        var builder = new StringBuilder(rawName.Length + 4);
        builder.Append(rawName[0]);
        for (var i = 1; i < rawName.Length; i++)
        {
            var current = rawName[i];
            var previous = rawName[i - 1];
            if (char.IsUpper(current) && char.IsLower(previous))
                builder.Append(' ');
            builder.Append(current);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Regrouped on every access, with groups ordered by key.
    /// </summary>
    private IEnumerable<IGrouping<string, TemplateCard>> GroupedTemplates =>
        Templates.GroupBy(template => template.Group).OrderBy(group => group.Key);

    private void SelectTemplate(StrategyConfig? template)
    {
        if (template is null) return;
        MudDialog?.Close(DialogResult.Ok(template.Clone()));
    }

    private void OnBackRequested()
    {
        MudDialog?.Close(DialogResult.Ok(BackResult));
    }

    private void OnTemplateKeyDown(KeyboardEventArgs args, StrategyConfig? template)
    {
        // Enter and space give keyboard users the same selection as a click.
        if (args.Key == "Enter" || args.Key == " ")
            SelectTemplate(template);
    }

    private sealed record TemplateCard(
        StrategyConfig Config,
        string InternalName,
        string DisplayName,
        string Description,
        string Group,
        bool IsRecommended);

    private sealed record TemplateOverride(
        string DisplayName,
        string Description,
        string Group,
        bool IsRecommended);
}
