using SeldaTia.Component.Containers;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// interface for basic prepresentation of all Hub interfaces for storing the data we want to recieve from hubs
    /// </summary>
    public interface IPageDataHub
    {
        /// <summary>
        /// Called when a user state updating from the server.
        /// </summary>
        Task OnUserStateUpdate(UserState userState);
    }
}
