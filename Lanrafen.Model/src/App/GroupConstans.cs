/*
 * Defines three config group names, each paired with an integer index: Order Config 1, Synthetic
 * Strategy Config 2, Micro Price 3.
 */
namespace Lanrafen.Model.App
{
    public class GroupConstans
    {
        public const string SyntheticGroup = "Synthetic Strategy Config";
        public const int SyntheticGroupIndex = 2;

        public const string OrderConfigGroup = "Order Config";
        public const int OrderConfigGroupIndex = 1;

        public const string MicroPriceConfigGroup = "Micro Price";
        public const int MicroPriceConfigGroupIndex = 3;
    }
}
