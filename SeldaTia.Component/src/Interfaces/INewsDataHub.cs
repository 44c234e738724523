using Lanrafen.Model.Core;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// interface for basic prepresentation of all Hub interfaces for storing the data we want to recieve from hubs
    /// </summary>
    public interface INewsDataHub
    {
        /// <summary>
        /// Called when a new news data arrives from NodeServer.
        /// </summary>
        Task OnNewsDatas(NewsData[] newsDatas);
    }
}
