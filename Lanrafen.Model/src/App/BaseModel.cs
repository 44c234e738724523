/*
 * Shared base adding a UTC creation stamp and an unmapped AuctionData flag.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrafen.Model.App;

public abstract class BaseModel
{
    [NotMapped] public bool AuctionData { get; set; }
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
}
