/*
 * Holds one trading account's balances, exposure figures and positions, and turns them into
 * display rows. UpdatePosition replaces the position list with a symbol-sorted copy and stamps
 * each position with the account's source name. LoadPositionStyles then asks every held position
 * to refresh its styles, so it should run after the positions are set. AccountInfos is rebuilt
 * from the current property values on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrafen.Model.Core;

public class Account
{
    public string AccountNumber { get; set; }
    public bool IsDefault { get; set; }
    public string SourceName { get; set; }
    public DateTime LastUpdate { get; set; }
    public string Market { get; set; }
    public string Key { get; set; }
    /// <summary>
    /// String concatenation treats a null part as empty, so a missing SourceName still leaves a
    /// leading space before the number.
    /// </summary>
    public string FullName => SourceName + " " + AccountNumber;
    public double Collateral { get; set; }

    public double Equity { get; set; }

    public double Margin { get; set; }

    public double UPnL { get; set; }

    public double PnLToday { get; set; }

    public double MarginRatio { get; set; }

    public double NetExposure { get; set; }

    public double GrossExposure { get; set; }

    public double TotalNotional { get; set; }

    public double BetaNetExposure { get; set; }

    public double BetaLongExposure { get; set; }

    public double BetaShortExposure { get; set; }

    /// <summary>
    /// This is a .NET numeric format string; N0 shows figures with group separators and no
    /// decimals.
    /// </summary>
    public string Format { get; set; } = "N0";

    public List<PositionData> Positions { get; set; } = [];

    /// <summary>The account's figures as the mobile accounts tab lists them.</summary>
    public AccountInfo[] AccountInfos =>
    [
        new("Equity", Equity), new("Collateral", Collateral), new("Margin", Margin), new("Margin %", MarginRatio),
        new("UPnL", UPnL, true), new("PnL Today", PnLToday, true), new("Net Exp", NetExposure), new("Gross Exp", GrossExposure)
    ];

    public int FundingDays { get; set; } = 7;

    public void UpdateDefault(bool isDefault)
    {
        if (isDefault != IsDefault) IsDefault = isDefault;
    }

    public void UpdatePosition(List<PositionData> allPos)
    {
        // A null list leaves the current positions untouched, while an empty list replaces them
        // with an empty one.
        if (allPos != null)
        {
            Positions = allPos.OrderBy(x => x.Symbol).ToList();
            // Each position's own SourceName is overwritten with this account's.
            Positions.ForEach(x => { x.SourceName = SourceName; });
        }
    }

    public void LoadPositionStyles()
    {
        foreach (var pos in Positions) pos.UpdateStyles();
    }
}

/// <summary>One named account figure; a signed figure is coloured by its sign.</summary>
public record AccountInfo(string Name, double Data, bool Signed = false)
{
    /// <summary>
    /// Unsigned figures and zero get no style. A signed positive value gets the success palette
    /// colour and a negative one the error colour, so a PnL Today of -5 uses the error colour.
    /// </summary>
    public string Style => !Signed || Data == 0 ? string.Empty : Data > 0 ? "color:var(--mud-palette-success)" : "color:var(--mud-palette-error)";
}
