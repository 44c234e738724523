/*
 * Holds the settings for a stack of chart panels; time-scale syncing is on by default and
 * crosshair syncing is off.
 */
namespace SeldaTia.Component.Pages.Shared;

public sealed class ChartStackModel
{
    public bool SyncCrosshair { get; set; }
        
    public string? StackId { get; set; } = string.Empty;

    public List<ChartPanelModel> Panels { get; set; } = [];

    public bool SyncTimeScale { get; set; } = true;
}
