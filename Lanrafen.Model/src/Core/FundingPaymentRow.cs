/*
 * Groups funding payments under one symbol and hour-truncated creation time, keeping them sorted
 * by symbol with a running total once Build is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrafen.Model.Core;

public class FundingPaymentRow
{
    public bool Expanded { get; set; }

    public FundingPaymentRow(string symbol, string timestamp, DateTime createdOn)
    {
        Symbol = symbol;
        TimeStamp = timestamp;
        // Truncates to the hour; the new value has an unspecified DateTimeKind regardless of the
        // input's kind.
        CreatedOn = new DateTime(createdOn.Year, createdOn.Month, createdOn.Day, createdOn.Hour, 0, 0);
    }

    public List<FundingPaymentData> FundingPaymentDatas { get; } = new();
    public string Symbol { get; set; }
    public string TimeStamp { get; set; }
    public DateTime CreatedOn { get; set; }

    public double TotalFundingAmount { get; set; }

    /// <summary>
    /// Call after adding payments: sorts by symbol and recomputes the total from scratch, so
    /// repeated calls give the same result. Equal symbols keep their insertion order because
    /// OrderBy is stable.
    /// </summary>
    public void Build()
    {
        FundingPaymentData[] ordered = FundingPaymentDatas.OrderBy(x => x.Symbol).ToArray();

        FundingPaymentDatas.Clear();
        TotalFundingAmount = 0;

        foreach (FundingPaymentData item in ordered)
        {
            FundingPaymentDatas.Add(item);
            TotalFundingAmount += item.FundingAmount;
        }
    }
}
