/*
 * Holds one basket leg as plain settable values: the leg's symbol and identifier, its own and
 * basket-level bid and ask, share, weight and dividend figures, and an optional date; no code
 * links the fields.
 */
namespace Lanrafen.Model.Configs
{
	public class BasketLeg
	{
		public string Symbol { get; set; }

		public string Identifier { get; set; }

		public double Share { get; set; }

		public double Bid { get; set; }

		public double Ask { get; set; }

		public double MSEK { get; set; }     

		public double Weight { get; set; }      

		public double SharePortfolio { get; set; }   

		public double ShareHedge { get; set; }  

		public double BidBasket { get; set; }   

		public double AskBasket { get; set; }  

		public double AdjValue { get; set; }

		public double DivAmount { get; set; }

		public double Divident { get; set; }

		public DateTime? Date { get; set; }
	}		
}
