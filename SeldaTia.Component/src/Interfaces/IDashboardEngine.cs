using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// Interface for dashboard operations.
    /// </summary>
    public interface IDashboardEngine
    {
        /// <summary>
        /// Restarts the container.
        /// </summary>
        Task<ActionResponse<bool>> RestartContainer();
        
        /// <summary>
        /// Gets a list with available logs to review
        /// </summary>
        Task<ActionResponse<LogData[]>> GetLogNames();
        
        /// <summary>
        /// Gets the log lines of a log page.
        /// </summary>
        Task<ActionResponse<LogLine[]>> GetLogs(LogData logPage);
        
        /// <summary>
        /// Gets a setting by name.
        /// </summary>
        Task<ActionResponse<CustomSetting>> GetSetting(string name);

        /// <summary>
        /// Gets a list of settings by name.
        /// </summary>
        Task<ActionResponse<CustomSetting[]>> GetSettings(params string[] name);
        
        /// <summary>
        /// Saves changes to the settings.
        /// </summary>
        Task<ActionResponse<bool>> SaveSettings(params CustomSetting[] settings);

        /// <summary>
        /// Gets the stored notifications.
        /// </summary>
        Task<ActionResponse<Notification[]>> GetNotifications();
        
        /// <summary>
        /// Removes a single notification.
        /// </summary>
        Task<ActionResponse<bool>> RemoveNotification(Notification notification);
        
        /// <summary>
        /// Removes all notifications in one call, unlike RemoveNotification.
        /// </summary>
        Task<ActionResponse<bool>> ClearNotifications();

        /// <summary>
        /// Checks the state. The response only reports a bool.
        /// </summary>
        Task<ActionResponse<bool>> CheckForState();
    }
}
