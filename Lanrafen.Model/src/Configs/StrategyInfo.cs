/*
 * Describes a strategy's identity and capabilities, deriving IsBasket and a short type name from
 * FullClassName.
 */
using System.Text.Json.Serialization;
using Lanrafen.Model.App;

namespace Lanrafen.Model.Configs;

public class StrategyInfo : BaseModel
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string ContainerName { get; set; }
    public string FullClassName { get; set; }
    public string CategoryId { get; set; }
    public bool AllowStart { get; set; }
    public bool AllowStop { get; set; }
    /// <summary>
    /// Case-sensitive substring test; a null FullClassName gives false.
    /// </summary>
    public bool IsBasket => FullClassName?.Contains("Basket") == true;
    public string TimeTemplateName { get; set; }
    public string Node { get; set; }
    public string StrategyTypeName => GetStrategyTypeName();
    public bool HasShare { get; set; }
    public bool HasTarget { get; set; }
    public bool HasMultiplier { get; set; }
    public bool HasRatio { get; set; }
    public bool HasTradableSelection { get; set; }
    public bool IsVirtual { get; set; }

    public bool IsPortfolio { get; set; }

    /// <summary>
    /// Takes the part before the first comma and returns its last dotted segment, e.g. "A.B.Pairs,
    /// A" gives "Pairs"; a name with no dots comes back whole, and a null name gives an empty
    /// string.
    /// </summary>
    private string GetStrategyTypeName()
    {
        if (FullClassName == null)
        {
            return string.Empty;
        }
        try
        {
            var namespaceSplit = FullClassName.Split(",")[0].Split(".");
            return namespaceSplit.LastOrDefault();
        }
        catch
        {
            return FullClassName;
        }
    }
    public bool IsActive { get; set; } = true;
}
