using System.ComponentModel.DataAnnotations;

namespace Lanrafen.Model.App
{
    /// <summary>
    /// Its namespace is Lanrafen.Model.App. Daily is 0, the default value.
    /// </summary>
    public enum CacheType
    {
        Daily,
        Weekly,
        Monthly,
        Yearly,
        Indefinite,
    }

}
