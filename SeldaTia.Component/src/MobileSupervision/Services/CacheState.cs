/*
 * Holds the mobile supervision data in memory: strategies, strategy containers, orders, instrument
 * configs and containers, accounts, funding payments, and favorite id sets. The Set methods for
 * strategies, orders, instrument configs, accounts and funding replace their list from a possibly
 * null sequence, drop null entries, and stamp the matching last-sync time in UTC. SetStrategies
 * also removes containers whose id is not in the new strategy list, so call order against
 * SetStrategyContainers matters. FavoriteStrategyIds is the union of the three bucket sets,
 * rebuilt only on request. RunningStrategies merges strategy rows with containers and counts each
 * key at most once.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Containers;

namespace SeldaTia.Component.MobileSupervision.Services;

public sealed class CacheState
{
    public List<StrategyData> Strategies { get; } = [];
    /// <summary>
    /// Keyed by strategy id, ignoring case. SetStrategies removes keys that no longer match a kept
    /// strategy.
    /// </summary>
    public Dictionary<string, StrategyContainer> StrategyContainers { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public List<OrderData> Orders { get; } = [];
    public List<InstrumentConfig> InstrumentConfigs { get; } = [];
    public Dictionary<string, InstrumentContainer> InstrumentContainers { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public List<Account> Accounts { get; } = [];
    public List<FundingPaymentData> FundingPayments { get; } = [];

    /// <summary>
    /// Derived from the three bucket sets below and only current after RebuildFavoriteStrategyIds
    /// runs.
    /// </summary>
    public HashSet<string> FavoriteStrategyIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> FavoriteEquityStrategyIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> FavoriteCryptoStrategyIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> FavoriteAuctionStrategyIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> FavoriteInstrumentIds { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stamped with DateTime.UtcNow even when the input is null, so each value records the last
    /// call, not whether data arrived. Strategy containers and instrument containers have no stamp.
    /// </summary>
    public DateTime LastStrategySyncUtc { get; set; }
    public DateTime LastOrderSyncUtc { get; set; }
    public DateTime LastInstrumentSyncUtc { get; set; }
    public DateTime LastAccountSyncUtc { get; set; }
    public DateTime LastFundingSyncUtc { get; set; }

    /// <summary>
    /// Any value other than Crypto or Auction falls back to the equity set, so writes for an
    /// unknown bucket land in equity favorites.
    /// </summary>
    public HashSet<string> GetFavoriteStrategyBucket(StrategyFavoriteBucket bucket)
    {
        return bucket switch
        {
            StrategyFavoriteBucket.Equity => FavoriteEquityStrategyIds,
            StrategyFavoriteBucket.Crypto => FavoriteCryptoStrategyIds,
            StrategyFavoriteBucket.Auction => FavoriteAuctionStrategyIds,
            _ => FavoriteEquityStrategyIds
        };
    }

    public void RebuildFavoriteStrategyIds()
    {
        // Clearing before the unions means an id removed from every bucket also leaves the
        // combined set.
        FavoriteStrategyIds.Clear();
        FavoriteStrategyIds.UnionWith(FavoriteEquityStrategyIds);
        FavoriteStrategyIds.UnionWith(FavoriteCryptoStrategyIds);
        FavoriteStrategyIds.UnionWith(FavoriteAuctionStrategyIds);
    }

    /// <summary>
    /// First pass counts a row as running if its own flag is set or its container is running. The
    /// container is found by id, or by name when the id is blank or has no entry. Second pass adds
    /// running containers whose key was not seen. Example: row "a" not running with running
    /// container "a", plus running container "b" with no row, gives 2.
    /// </summary>
    public int RunningStrategies
    {
        get
        {
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            int count = 0;

            foreach (var strategy in Strategies.Where(x => x is not null))
            {
                string key = GetStrategyKey(strategy);
                // Rows that repeat a key already seen, for example the same id, are counted once.
                if (!seen.Add(key))
                {
                    continue;
                }

                bool running = strategy.IsRunning;
                if (!string.IsNullOrWhiteSpace(strategy.Id) &&
                    StrategyContainers.TryGetValue(strategy.Id, out var container) &&
                    container is not null)
                {
                    running = running || container.IsRunning;
                }
                else if (!string.IsNullOrWhiteSpace(strategy.Name))
                {
                    // Linear scan for the first container whose name matches, ignoring case.
                    var container2 = StrategyContainers.Values.FirstOrDefault(x =>
                        x is not null &&
                        !string.IsNullOrWhiteSpace(x.Name) &&
                        x.Name.Equals(strategy.Name, StringComparison.OrdinalIgnoreCase));
                    running = running || (container2?.IsRunning ?? false);
                }

                if (running)
                {
                    count++;
                }
            }

            foreach (var pair in StrategyContainers)
            {
                if (pair.Value is null)
                {
                    continue;
                }

                // The key comes from the container's own Id and Name, not the dictionary key. A
                // container already matched by id in the first pass is skipped here.
                string key = GetStrategyKey(pair.Value);
                if (!seen.Add(key))
                {
                    continue;
                }

                if (pair.Value.IsRunning)
                {
                    count++;
                }
            }

            return count;
        }
    }

    public int ActiveOrders => Orders.Count(x => x.HasOrder);

    /// <summary>
    /// The "id:" and "name:" prefixes keep an id and a name with the same text apart. Rows with
    /// neither fall back to GetHashCode, so whether two such rows merge depends on how the type
    /// hashes.
    /// </summary>
    private static string GetStrategyKey(StrategyData strategy)
    {
        if (!string.IsNullOrWhiteSpace(strategy.Id))
        {
            return $"id:{strategy.Id}";
        }

        if (!string.IsNullOrWhiteSpace(strategy.Name))
        {
            return $"name:{strategy.Name}";
        }

        return $"row:{strategy.GetHashCode()}";
    }

    public void SetStrategies(IEnumerable<StrategyData>? strategies)
    {
        Strategies.Clear();
        // Null input clears the containers too, leaving both collections empty.
        if (strategies is null)
        {
            StrategyContainers.Clear();
            LastStrategySyncUtc = DateTime.UtcNow;
            return;
        }

        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // Keeps the first row for each id, ignoring case, and drops rows without an id. Example:
        // ids "A", "a", "B" keep "A" and "B".
        foreach (var strategy in strategies.Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Id)))
        {
            if (!seen.Add(strategy.Id))
            {
                continue;
            }

            Strategies.Add(strategy);
        }

        var activeIds = Strategies
            .Select(x => x.Id)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // ToArray snapshots the keys so removal does not change the dictionary while it is being
        // enumerated.
        foreach (var staleId in StrategyContainers.Keys
                     .Where(x => !activeIds.Contains(x))
                     .ToArray())
        {
            StrategyContainers.Remove(staleId);
        }

        LastStrategySyncUtc = DateTime.UtcNow;
    }

    public void SetStrategyContainers(
        IEnumerable<StrategyContainer>? containers,
        IReadOnlyDictionary<string, string>? preferredNodes = null,
        bool removeMissing = false)
    {
        // Null input returns without clearing anything or stamping a sync time.
        if (containers is null)
        {
            return;
        }

        // Materialized because grouped is read twice: in the selection loop and again for
        // removeMissing.
        var grouped = containers
            .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Id))
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var group in grouped)
        {
            StrategyContainer? selected;
            if (preferredNodes is not null &&
                preferredNodes.TryGetValue(group.Key, out var preferredNode) &&
                !string.IsNullOrWhiteSpace(preferredNode))
            {
                // The pick order is the preferred node, then the first entry with a nonzero
                // ZScore, then the first entry. Example: n1 with ZScore 0 and n2 with ZScore 1.5,
                // and preferred node n3 absent, selects n2.
                selected =
                    group.FirstOrDefault(x => string.Equals(x.Node, preferredNode, StringComparison.OrdinalIgnoreCase)) ??
                    group.FirstOrDefault(x => Math.Abs(x.ZScore) > 0) ??
                    group.First();
            }
            else
            {
                selected = group.FirstOrDefault(x => Math.Abs(x.ZScore) > 0) ?? group.First();
            }

            // Overwrites any existing entry for this id. Ids not in this batch stay unless
            // removeMissing is set.
            StrategyContainers[group.Key] = selected;
        }

        if (removeMissing)
        {
            // With removeMissing set, a non-null but empty input removes every container.
            var freshIds = grouped.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var staleId in StrategyContainers.Keys
                         .Where(x => !freshIds.Contains(x))
                         .ToArray())
            {
                StrategyContainers.Remove(staleId);
            }
        }
    }

    public void SetOrders(IEnumerable<OrderData>? orders)
    {
        Orders.Clear();
        if (orders is null)
        {
            LastOrderSyncUtc = DateTime.UtcNow;
            return;
        }

        // Nulls are dropped but duplicates are kept, so ActiveOrders counts every HasOrder row.
        foreach (var order in orders.Where(x => x is not null))
        {
            Orders.Add(order);
        }

        LastOrderSyncUtc = DateTime.UtcNow;
    }

    public void SetInstrumentConfigs(IEnumerable<InstrumentConfig>? configs)
    {
        InstrumentConfigs.Clear();
        if (configs is null)
        {
            LastInstrumentSyncUtc = DateTime.UtcNow;
            return;
        }

        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (var config in configs.Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Identifier)))
        {
            // Identifier and SourceName form one key, and the comparer ignores case on both.
            // Example: ("BTC","S1") followed by ("btc","s1") keeps only the first.
            var key = config.Identifier + "|" + config.SourceName;
            if (!seen.Add(key))
            {
                continue;
            }

            InstrumentConfigs.Add(config);
        }

        LastInstrumentSyncUtc = DateTime.UtcNow;
    }

    public void SetInstrumentContainers(IEnumerable<InstrumentContainer>? containers)
    {
        // The instrument containers are fully replaced, and no sync time is stamped.
        InstrumentContainers.Clear();
        if (containers is null)
        {
            return;
        }

        foreach (var container in containers.Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Identifier)))
        {
            // Later entries with the same identifier overwrite earlier ones, so the last one wins.
            InstrumentContainers[container.Identifier] = container;
        }
    }

    public void SetAccounts(IEnumerable<Account>? accounts)
    {
        Accounts.Clear();
        if (accounts is null)
        {
            LastAccountSyncUtc = DateTime.UtcNow;
            return;
        }

        // Nulls are dropped. No de-duplication is done, unlike strategies.
        foreach (var account in accounts.Where(x => x is not null))
        {
            Accounts.Add(account);
        }

        LastAccountSyncUtc = DateTime.UtcNow;
    }

    public void SetFunding(IEnumerable<FundingPaymentData>? fundingPayments)
    {
        FundingPayments.Clear();
        if (fundingPayments is null)
        {
            LastFundingSyncUtc = DateTime.UtcNow;
            return;
        }

        // Payments are copied in input order, with nulls skipped.
        foreach (var payment in fundingPayments.Where(x => x is not null))
        {
            FundingPayments.Add(payment);
        }

        LastFundingSyncUtc = DateTime.UtcNow;
    }
}
