using Lanrafen.Model.App;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// interface for basic prepresentation of all Hub interfaces for storing the data we want to recieve from hubs
    /// </summary>
    public interface INotificationHub
    {
        /// <summary>
        /// Called when a new notification is received from NodeServer.
        /// </summary>
        Task OnNotificationUpdate(Notification notification);
    }
}
