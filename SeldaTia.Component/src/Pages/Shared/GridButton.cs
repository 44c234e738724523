/*
 * Describes a cell button. ActionHandler matches ActionId against the key script reports, then
 * passes the click data to Handler.
 */
namespace SeldaTia.Component.Pages.Shared;

public class GridButton
{
    /// <summary>
    /// Properties are get-only, so this constructor leaves every one null.
    /// </summary>
    public GridButton()
    {
    }

    public GridButton(string actionId, Action<string> handler)
    {
        ActionId = actionId;
        Handler = handler;
    }

    public GridButton(string actionId, Action<string> handler, String icon, String classId = "")
    {
        ClassId = classId;
        ActionId = actionId;
        Handler = handler;
        Icon = icon;
    }

    public string ClassId { get; }

    public string ActionId { get; }

    public string Icon { get; }

    public Action<string> Handler { get; }
}
