/*
 * Holds one funding payment record: account, symbol, rate, amount and position, plus strategy
 * attribution and running funding totals.
 */
using System.ComponentModel.DataAnnotations;

namespace Lanrafen.Model.Core;

public class FundingPaymentData
{
	public string Id { get; set; }
	public string FundingTS { get; set; }
	/// <summary>
	/// DataAnnotations validation rejects a null, empty or whitespace UserId, Symbol or AccountNo;
	/// the other strings are not checked.
	/// </summary>
	[Required] public string UserId { get; set; }
	public string Identifier { get; set; }
	[Required] public string Symbol { get; set; }
	[Required] public string AccountNo { get; set; }
	public double FundingAmount { get; set; }
	public double FundingRate { get; set; }
	public double Position { get; set; }
	public DateTime CreatedOn { get; set; }
	public string SourceName { get; set; }
	public string ParentPaymentId { get; set; }

	// Strategy attribution: which strategy created/owns this payment
	public string StrategyName { get; set; }
	public string StrategyReference { get; set; }
	public string AllocationVersion { get; set; }
	public DateTime LastFundingUpdate { get; set; }
	public double TotalFundingPnl { get; set; }
	/// <summary>
	/// Defaults to "Source" when the creator sets no other value.
	/// </summary>
	public string PaymentType { get; set; } = "Source";
}
