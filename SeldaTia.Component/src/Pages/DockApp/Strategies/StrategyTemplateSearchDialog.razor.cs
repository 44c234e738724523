/*
 * Tells whether a strategy search picks a template or an existing strategy.
 */
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Strategies
{
    public enum StrategySearchSelectionType
    {
        Template,
        Existing
    }
}
