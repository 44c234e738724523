/*
 * A live price row for a grid. The Push overloads for prices update the quotes and track whether
 * the last trade price rose or fell. Push(TradeOrderData) marks the user's own trade on the row.
 * UpdateStyle and Clone build the colouring object that is serialised under the w2ui key.
 */
using System;
using System.Text.Json.Serialization;
using Lanrafen.Model.Core;

namespace Lanrafen.Model.Node;

public class PriceInfo
{
    public double Id { get; set; }
    public string Identifier { get; set; }

    public string Date { get; set; }
    public string Time { get; set; }
    public double Bid { get; set; }
    public double AskVolume { get; set; }
    public double BidVolume { get; set; }
    public double Ask { get; set; }

    public string UserTradePrice { get; set; }
    public string UserTradeVolume { get; set; }

    public double Last { get; set; }
    public double LastVolume { get; set; }

    [JsonPropertyName("w2ui")]
    public object OrderStyle { get; set; }

    public bool? State { get; set; }

    public Side Side { get; set; } = Side.Undefined;

    public void Push(PriceData price)
    {
        Push(price.Ask, price.Bid, price.AskVolume, price.BidVolume, price.Last, price.LastVolume, price.CreatedOn);
    }

    public void Push(double ask, double bid, double askV, double bidV, double last, double lastV, DateTime createdOn)
    {
        // The id is the tick count of the price time, so later prices get larger ids.
        Id = createdOn.Ticks;
        Ask = ask;
        Bid = bid;
        AskVolume = askV;
        BidVolume = bidV;

        // An unchanged last price clears the direction but keeps the previous trade time, volume
        // and user trade marks.
        if (Last == last)
        {
            State = null;
        }
        else
        {
            Time = createdOn.ToString("HH:mm:ss.fff");
            // The comparison runs before Last is overwritten, so a move from 10 to 10.5 gives
            // true.
            State = last > Last;
            Last = last;
            LastVolume = lastV;

            // A new last price clears any user trade mark left by Push(TradeOrderData).
            Side = Side.Undefined;
            UserTradePrice = string.Empty;
            UserTradeVolume = string.Empty;
        }
    }

    public void Push(TradeOrderData tradeOrderData)
    {
        Side = tradeOrderData.Side;
        // Uses the default number format of the current culture.
        UserTradePrice = tradeOrderData.Price.ToString();
        UserTradeVolume = tradeOrderData.Volume.ToString();
    }

    public PriceInfo Clone()
    {
        PriceInfo copy = this.MemberwiseClone() as PriceInfo;
        // The copy gets a freshly built style, while the original's OrderStyle is left as it was.
        copy.OrderStyle = GetStyle();
        return copy;
    }

    public void UpdateStyle()
    {
        OrderStyle = GetStyle();
    }

    private object GetStyle()
    {
        // Any side other than Buy, including Undefined, shows red.
        var sideColor = Side == Side.Buy ? "#3dde38" : "#ff615c";
        var directionColor = "#FFFFFF";
        // With no direction, whether the price is unchanged or was never pushed, the text is
        // white; a rise gives the same colour as Buy and a fall the other one.
        if (State.HasValue == true)
            directionColor = State.Value ? "#3dde38" : "#ff615c";

        return new
        {
            columns = new { style = $"color:{sideColor}", attr = $"color:{directionColor}" }
        };
    }
}
