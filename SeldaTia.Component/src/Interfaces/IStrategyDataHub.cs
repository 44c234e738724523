namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// interface for basic prepresentation of all Hub interfaces for storing the data we want to recieve from hubs
    /// </summary>
    public interface IStrategyDataHub
    {
        /// <summary>
        /// Called when new strategy data has arrived from NodeServer.
        /// </summary>
        Task OnQuickStrategyUpdate(string id);
    }
}
