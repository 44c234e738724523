using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrafen.Model.App
{
    /// <summary>
    /// Adds a raw layout string and an extra data string to LayoutInfo.
    /// </summary>
    public class LayoutRoot : LayoutInfo
    {
        public string RawWebLayout { get; set; }
        public string ExtraData { get; set; }
    }
}
