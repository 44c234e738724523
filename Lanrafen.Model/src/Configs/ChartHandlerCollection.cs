/*
 * Groups a list of chart handlers under a group name, source and simplified name; the list starts
 * empty, not null.
 */
namespace Lanrafen.Model.Configs
{
    public class ChartHandlerCollection
    {
        public List<ChartHandler> ChartHandlers { get; set; } = new();

        public string GroupName { get; set; }

        public string Source { get; set; }

        public string SimplifiedName { get; set; }
    }
}
