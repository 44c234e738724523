/*
 * Converts the equity, crypto and auction favorite buckets of CacheState to and from one
 * comma-separated setting string. Tokens take the form "eq:id", "cr:id" or "au:id". Serialize
 * writes them grouped by bucket and sorted within each bucket. ApplyToCache fully replaces the
 * bucket contents and finishes by rebuilding the combined favorite set.
 */
namespace SeldaTia.Component.MobileSupervision.Services;

public static class MobileStrategyFavoritesCodec
{
    private const string EquityPrefix = "eq";
    private const string CryptoPrefix = "cr";
    private const string AuctionPrefix = "au";

    public static void ApplyToCache(CacheState cache, string? settingValue)
    {
        // Clearing first makes the setting the whole truth, so an empty setting leaves no
        // favorites.
        cache.FavoriteEquityStrategyIds.Clear();
        cache.FavoriteCryptoStrategyIds.Clear();
        cache.FavoriteAuctionStrategyIds.Clear();

        if (string.IsNullOrWhiteSpace(settingValue))
        {
            cache.RebuildFavoriteStrategyIds();
            return;
        }

        foreach (var token in ParseCsv(settingValue))
        {
            // Example: "eq:A, cr:B, C" gives equity {A, C} and crypto {B}. A token with an unknown
            // tag, such as "xx:Z", is added to equity whole.
            if (TryParseTaggedFavorite(token, out var bucket, out var strategyId))
            {
                cache.GetFavoriteStrategyBucket(bucket).Add(strategyId);
                continue;
            }

            // Legacy format: unprefixed token => equity.
            cache.FavoriteEquityStrategyIds.Add(token);
        }

        cache.RebuildFavoriteStrategyIds();
    }

    public static string Serialize(CacheState cache)
    {
        var values = new List<string>(cache.FavoriteEquityStrategyIds.Count
                                      + cache.FavoriteCryptoStrategyIds.Count
                                      + cache.FavoriteAuctionStrategyIds.Count);

        // Case-insensitive sorting gives the same string for the same set contents, whatever their
        // insertion order.
        values.AddRange(cache.FavoriteEquityStrategyIds
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .Select(x => $"{EquityPrefix}:{x}"));

        values.AddRange(cache.FavoriteCryptoStrategyIds
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .Select(x => $"{CryptoPrefix}:{x}"));

        values.AddRange(cache.FavoriteAuctionStrategyIds
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .Select(x => $"{AuctionPrefix}:{x}"));

        return string.Join(',', values);
    }

    private static bool TryParseTaggedFavorite(
        string token,
        out StrategyFavoriteBucket bucket,
        out string strategyId)
    {
        bucket = StrategyFavoriteBucket.Equity;
        strategyId = string.Empty;

        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var separatorIndex = token.IndexOf(':');
        // Only the first colon splits the token. It must sit after at least one character and
        // before the last one, so ":X" and "eq:" fail.
        if (separatorIndex <= 0 || separatorIndex >= token.Length - 1)
        {
            return false;
        }

        var tag = token[..separatorIndex].Trim();
        // Both parts are trimmed. Example: " cr : X " yields tag "cr" and id "X".
        strategyId = token[(separatorIndex + 1)..].Trim();
        if (string.IsNullOrWhiteSpace(strategyId))
        {
            return false;
        }

        if (tag.Equals(EquityPrefix, StringComparison.OrdinalIgnoreCase))
        {
            bucket = StrategyFavoriteBucket.Equity;
            return true;
        }

        if (tag.Equals(CryptoPrefix, StringComparison.OrdinalIgnoreCase))
        {
            bucket = StrategyFavoriteBucket.Crypto;
            return true;
        }

        if (tag.Equals(AuctionPrefix, StringComparison.OrdinalIgnoreCase))
        {
            bucket = StrategyFavoriteBucket.Auction;
            return true;
        }

        return false;
    }

    private static IEnumerable<string> ParseCsv(string source)
    {
        // Entries are trimmed and empty ones dropped, so "a,,b" yields "a" and "b".
        return source
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x));
    }
}
