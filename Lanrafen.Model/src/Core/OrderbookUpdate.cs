/*
 * Carries one order book change: the bid and ask amounts for an identifier.
 */
namespace Lanrafen.Model.Core;

public record OrderbookUpdate(string Identifier, List<Amount> Bids, List<Amount> Asks);
