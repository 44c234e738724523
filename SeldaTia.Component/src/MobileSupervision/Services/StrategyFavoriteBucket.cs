/*
 * Defines three strategy favorite buckets: equity, crypto and auction.
 */
using System.Text.Json;
using Microsoft.JSInterop;

namespace SeldaTia.Component.MobileSupervision.Services
{
    public enum StrategyFavoriteBucket
    {
        Equity,
        Crypto,
        Auction
    }
}
