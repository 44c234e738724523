/*
 * Holds per-symbol data keyed by exchange name: building it with a symbol seeds one empty
 * TickerInfo entry for each name in MarketNames, and GetPairKey builds one key for a pair of
 * exchanges whatever order they are given in.
 */
using System.Text.Json.Serialization;
namespace Lanrafen.Model.Core;

public class AllMarketInfo
{
    public const string BinanceMarket = "Binance";
    public const string BybitMarket = "Bybit";
    public const string DydxMarket = "DyDx";
    public const string DriftMarket = "Drift";
    public const string HLMarket = "Hyperliquid";
    public const string LighterMarket = "Lighter";
    public const string ParadexMarket = "Paradex";
    public const string ExtendedMarket = "Extended";
    public const string PacificaMarket = "Pacifica";
    public static readonly string[] MarketNames = new[]
    {
        BinanceMarket,
        BybitMarket,
        DydxMarket,
        DriftMarket,
        HLMarket,
        LighterMarket,
        ParadexMarket,
        ExtendedMarket,
        PacificaMarket
    };

    

    public string Symbol { get; set; }
    public Dictionary<string, TickerInfo> TickerInfo { get; set; } = [];
    public Dictionary<string, FundingPairMetrics> FundingPairs { get; set; } = [];
    /// <summary>
    /// Leaves Symbol null and TickerInfo empty; only the symbol constructor seeds the exchange
    /// entries.
    /// </summary>
    public AllMarketInfo() { }
    public AllMarketInfo(string symbol)
    {
        Symbol = symbol;


        foreach (var name in MarketNames)
        {
            TickerInfo.Add(name, new TickerInfo());
        }
    }

    public static string GetPairKey(string exchangeA, string exchangeB)
    {
        if (string.IsNullOrWhiteSpace(exchangeA) || string.IsNullOrWhiteSpace(exchangeB))
        {
            return string.Empty;
        }

        // Ordinal order puts the smaller name first, so ("Bybit", "Binance") and ("Binance",
        // "Bybit") both give "Binance|Bybit"; a null or blank name gives an empty key instead.
        return string.CompareOrdinal(exchangeA, exchangeB) <= 0
            ? $"{exchangeA}|{exchangeB}"
            : $"{exchangeB}|{exchangeA}";
    }

  
}
