/*
 * Stores and reads typed arrays as JSON through a shared container engine, keyed by a string id
 * with an expiry time. Init must run before any other call, because every read and write goes
 * through the stored container. Writes set the expiry from a cache type, and reads return an empty
 * array when the entry is missing, expired or unreadable. The table helpers use the element type's
 * name as the key.
 */
using Lanrafen.Model.Interfaces;

namespace Lanrafen.Model.App;

public static class CacheEngine
{
    static IContainerDataEngine _container;

    public static void Init(IContainerDataEngine container)
    {
        _container = container;
    }

    public static async Task<T[]> GetCachedData<T>(string id)
    {
        var data = await _container.GetCacheData(id);
        if (data == null || data.ExpiresOn < DateTime.UtcNow)
        {
            return [];
        }
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T[]>(data.Data);
        }
        catch (Exception)
        {
            return [];
        }
    }

    public static async void AddUpdateCache<T>(string id, T[] data, CacheType cacheType)
    {
        CacheData cache = new CacheData()
        {
            Id = id,
            Data = System.Text.Json.JsonSerializer.Serialize(data),
            ExpiresOn = DecodeCacheType(cacheType)
        };
        await _container.AddUpdateCacheData(cache);
    }

    /// <summary>
    /// Expiry starts at the next UTC midnight; Weekly and Monthly move it to the first Monday or
    /// first day of a month on or after then, so Monthly called on the 31st expires at the next
    /// midnight.
    /// </summary>
    static DateTime DecodeCacheType(CacheType cacheType)
    {
        var expirationTime = DateTime.UtcNow.Date.AddDays(1);
        switch (cacheType)
        {
            case CacheType.Daily:
                return expirationTime;
            case CacheType.Weekly:
                while (expirationTime.DayOfWeek != DayOfWeek.Monday)
                {
                    expirationTime = expirationTime.AddDays(1);
                }

                return expirationTime;
            case CacheType.Monthly:
                while (expirationTime.Day != 1)
                {
                    expirationTime = expirationTime.AddDays(1);
                }

                return expirationTime;
            case CacheType.Indefinite:
                return DateTime.MaxValue;
        }

        // Any other cache type value expires at the next UTC midnight.
        return expirationTime;
    }

    public static void AddTableData<T>(params T[] datas)
    {
        var type = typeof(T).Name;
        AddUpdateCache(type, datas, CacheType.Indefinite);
    }
    
    public static async Task<T[]> GetTableData<T>(params T[] datas)
    {
        var type = typeof(T).Name;
        return await GetCachedData<T>(type);
    }
}
