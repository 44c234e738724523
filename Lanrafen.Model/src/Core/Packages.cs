/*
 * Describes a package with name, image, price, currency, price id and description, plus an array
 * of PackagePrice entries that is null until set.
 */
namespace Lanrafen.Model.Core
{
    public class Packages()
    {

        public string Id { get; set; }
        public string Name { get; set; }

        public string Image { get; set; }

        public double Price { get; set; }
        public string Currency { get; set; } 
        public string PriceId { get; set; }
        public string Description { get; set; }
        public PackagePrice[] PackagePrices { get; set; }

    }
}
