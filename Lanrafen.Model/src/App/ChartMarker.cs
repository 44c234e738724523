/*
 * Plain data holder for one chart marker: a numeric time and string position, colour, shape, label
 * text and reference value.
 */
namespace Lanrafen.Model.App
{
    public class ChartMarker
    {
        public long time { get; set; }
        public string position { get; set; }
        public string color { get; set; }
        public string shape { get; set; }
        public string text { get; set; }
        public string refData { get; set; }
    }
    
}
