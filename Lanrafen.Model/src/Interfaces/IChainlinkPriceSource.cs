/*
 * Returns a decimal price snapshot for an underlying at a UTC time.
 */
using System;

namespace Lanrafen.Model.Interfaces
{
    public interface IChainlinkPriceSource
    {
        decimal GetChainlinkSnapshot(string underlying, DateTime utcTime);
    }
}
