using Lanrafen.Model.App;
using Lanrafen.Model.Configs;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// Interface for layout operations aka for taking configs from the database for the layout dock components
    /// </summary>
    public interface ILayoutEngine
    {
        /// <summary>
        /// Gets all layout configurations for the user.
        /// </summary>
        Task<ActionResponse<LayoutInfo[]>> GetLayoutInfos();
        /// <summary>
        /// Updates a single layout info.
        /// </summary>
        Task<ActionResponse<bool>> UpdateLayoutInfos(LayoutInfo info);

        /// <summary>
        /// Gets a layout root container for specific layout.
        /// </summary>
        Task<ActionResponse<LayoutRoot>> GetLayoutRoot(string id);
        
        /// <summary>
        /// Deletes a layout root container and all sub panels.
        /// </summary>
        Task<ActionResponse<bool>> DeleteLayout(string id);

        /// <summary>
        ///  Adds or updates a layout root container for user.
        /// </summary>
        Task<ActionResponse<bool>> AddUpdateLayoutRoot(LayoutRoot layoutRoot);

        /// <summary>
        /// Adds or updates a grid template.
        /// </summary>
        Task<ActionResponse<bool>> AddUpdateGridTemplate(GridTemplate template);
        
        /// <summary>
        /// Deletes a grid template by id.
        /// </summary>
        Task<ActionResponse<bool>> DeleteGridTemplate(string id);

        /// <summary>
        /// Gets the grid templates for the given panel type.
        /// </summary>
        Task<ActionResponse<GridTemplate[]>> GetGridTemplates(string panelType);

        /// <summary>
        /// Downloads a backup file of all layout configurations for the user.
        /// </summary>
        Task<ActionResponse<byte[]>> DownloadBackup();

        /// <summary>
        /// Takes the backup as a string, while DownloadBackup returns bytes.
        /// </summary>
        Task<ActionResponse<bool>> UploadBackup(string data);

        /// <summary>
        /// Gets all time templates.
        /// </summary>
        Task<ActionResponse<TimeTemplate[]>> GetTimeTemplates();
        
        /// <summary>
        /// Adds or updates a time template.
        /// </summary>
        Task<ActionResponse<bool>> AddUpdateTimeTemplate(TimeTemplate template);
        
        /// <summary>
        /// Deletes a time template by id.
        /// </summary>
        Task<ActionResponse<bool>> DeleteTimeTemplate(string id);
        
        /// <summary>
        /// Restarts the timers. The response only reports a bool.
        /// </summary>
        Task<ActionResponse<bool>> RestartTimers();

        /// <summary>
        /// Gets the time templates provided by the source.
        /// </summary>
        Task<ActionResponse<TimeTemplate[]>> GetNordnetTimeTemplates();
    }
}
