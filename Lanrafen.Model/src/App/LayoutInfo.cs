using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrafen.Model.App
{
    /// <summary>
    /// Layout identity record: a database-generated Id and two names that data-annotation
    /// validation requires to be non-empty.
    /// </summary>
    public class LayoutInfo
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public string Id { get; set; }
        [Required(AllowEmptyStrings = false)]
        public string Name { get; set; }
        [Required(AllowEmptyStrings = false)]
        public string ContainerName { get; set; }
    }
}
