/*
 * Data for one dividend event on a symbol: its volume, the three dates, and a nullable shortable
 * flag that can be left unset.
 */
using System;

namespace Lanrafen.Model.Core;

public class DividentData
{
    public string Symbol { get; set; }
    public string Identifier { get; set; } = string.Empty;
    public double Volume { get; set; }

    public DateTime ExcludingDate { get; set; }
    public DateTime DividentDate { get; set; }

    public DateTime ReportDate { get; set; }
    public bool? IsShortable { get; set; }
}
