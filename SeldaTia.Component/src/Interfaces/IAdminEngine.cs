using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// Interface for admin operations.
    /// </summary>
    public interface IAdminEngine
    {
        /// <summary>
        /// Gets the current admin state.
        /// </summary>
        Task<ActionResponse<AdminState>> GetAdminState();
        
        /// <summary>
        /// Restarts the container to load a new image.
        /// </summary>
        Task<ActionResponse<string>> Restart();
        
        /// <summary>
        /// Gets a list with available logs to review
        /// </summary>
        Task<ActionResponse<LogData[]>> GetLogNames();
        
        /// <summary>
        /// Gets the log lines of a log page.
        /// </summary>
        Task<ActionResponse<LogLine[]>> GetLogs(LogData logPage);
        
        /// <summary>
        /// Gets a list with available settings
        /// </summary>
        Task<ActionResponse<CustomSetting[]>> GetAdminSettings();
        
        /// <summary>
        /// Saves changes to the settings.
        /// </summary>
        Task<ActionResponse<bool>> SaveSettings(CustomSetting[] settings);

        /// <summary>
        /// Gets all subscribed mili second marked symbols.
        /// </summary>
        Task<ActionResponse<InstrumentConfig[]>> GetCurrentMillistreamSymbols();
        
        /// <summary>
        /// Gets all subscribed instruments.
        /// </summary>
        Task<ActionResponse<InstrumentConfig[]>> GetAllRunningInstrument();
        
        /// <summary>
        /// Resets the subscribed millistream symbols. The response returns the resulting instrument
        /// configs.
        /// </summary>
        Task<ActionResponse<InstrumentConfig[]>> ResetMillistreamSymbols();
        
        /// <summary>
        /// Resets the millistream feed. The response only reports success as a bool.
        /// </summary>
        Task<ActionResponse<bool>> ResetMillistreamFeed();
        
        /// <summary>
        /// Gets the instrument configs of the given user.
        /// </summary>
        Task<ActionResponse<InstrumentConfig[]>> GetUserInstruments(string user);
        
        /// <summary>
        /// Gets the strategies of the given user.
        /// </summary>
        Task<ActionResponse<StrategyInfo[]>> GetUserStrategies(string user);
        
        /// <summary>
        /// Gets all users.
        /// </summary>
        Task<ActionResponse<CurrentUser[]>> GetAllUser();
        
        /// <summary>
        /// Gets the information of a single user.
        /// </summary>
        Task<ActionResponse<CurrentUser>> GetUserInformations(string user);
        
        /// <summary>
        /// This member and the user actions below take the user as a string and report only a bool
        /// in their response.
        /// </summary>
        Task<ActionResponse<bool>> MakeAdmin(string user);
        
        Task<ActionResponse<bool>> RemoveAdmin(string user);
        
        Task<ActionResponse<bool>> AcceptUser(string user);
        
        Task<ActionResponse<bool>> BlockUser(string user);
        
        Task<ActionResponse<bool>> RemoveUser(string user);
        
        Task<ActionResponse<bool>> RestartUser(string user);
        
        Task<ActionResponse<bool>> SendMail(string user);
    }
}
