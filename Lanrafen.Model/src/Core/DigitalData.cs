/*
 * Plain data for one digital contract: underlying, tenor, UTC open and expiry times, strike and
 * outcome.
 */
using System;

namespace Lanrafen.Model.Core;

public sealed class DigitalData
{
    public string Underlying { get; set; }
    public string Tenor { get; set; }
    public DateTime OpenTimeUtc { get; set; }
    public DateTime ExpiryUtc { get; set; }
    public double Strike { get; set; }
    public string Outcome { get; set; }
}
