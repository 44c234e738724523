namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// interface for basic prepresentation of all Hub interfaces for storing the data we want to recieve from hubs
    /// </summary>
    public interface IGridDataHub
    {
        /// <summary>
        /// Called when new portfolio data has arrived from NodeServer.
        /// </summary>
        Task OnPortfolioUpdate(object portfolioData);

        /// <summary>
        /// Called when new strategy data has arrived from NodeServer.
        /// </summary>
        Task OnStrategyUpdate(object strategyData);

        /// <summary>
        /// Called when new instrument data has arrived from NodeServer.
        /// </summary>
        Task OnInstrumentUpdate(object instrumentData);

        /// <summary>
        /// Called when new ticker data has arrived from NodeServer.
        /// </summary>
        Task OnTickerUpdate(object tickerData);
    }
}
