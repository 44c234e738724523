namespace Lanrafen.Model.App
{
    /// <summary>
    /// The part of a saved golden-layout configuration that holds its panels: the root items
    /// under "content", as the layout script writes them.
    /// </summary>
    public class GoldenReturnSetting
    {
        public List<WebContainer> content { get; set; }
    }
}
