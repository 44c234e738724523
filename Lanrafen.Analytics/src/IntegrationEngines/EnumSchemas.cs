/*
 * Option sets for cointegration and correlation settings.
 */
namespace Lanrafen.Analytics.IntegrationEngines
{
    //Cointegration Settings/options
    public enum CoRelationInputMode
    {
        Close = 0,
        Returns = 1,
        LogReturns = 2,
    }

    public enum CoRelationMethod
    {
        Pearson = 0,
        Spearman = 1,
        Kendall = 2,
    }

    public enum HedgeModel
    {
        DynamicBeta = 0,
        FixedBeta = 1,
    }

    public enum MetricsType
    {
        Common = 0,
        /// <summary>
        /// Symbol and Strategy implicitly take 1 and 2.
        /// </summary>
        Symbol,
        Strategy,
    }
}
