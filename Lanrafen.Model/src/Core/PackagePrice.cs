/*
 * Links a package id, name and description to a price id.
 */
namespace Lanrafen.Model.Core
{
    public class PackagePrice()
    {

        public string PackageId { get; set; }
        public string PackageName { get; set; }
        public string Description { get; set; }


        public string PriceId { get; set; }
      


    }
}
