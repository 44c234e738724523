/*
 * Cached payload held as a string, keyed by Id, with an expiry time.
 */
namespace Lanrafen.Model.App;

public class CacheData
{
    public string Id { get; set; }
    public DateTime ExpiresOn { get; set; }
    public string Data { get; set; }
}
