/*
 * Carries the result of an order action: a success flag and optional message set by the
 * two-argument constructor, plus order id, order and action states, market, reference and quote.
 */
namespace Lanrafen.Model.Core
{
    public class OrderReply
    {
        public OrderReply() { }

        public OrderReply(bool success, string message = null) 
        {
            Message = message;
            Success = success;
        }
        public string Message { get; set; }
        public bool Success { get; set; }
        public string OrderId { get; set; }

        public string OrderState { get; set; }
        public string ActionState { get; set; }
        public string Market { get; set; }
        public string Reference { get; set; }

        public double Quote { get; set; }
    }
}
