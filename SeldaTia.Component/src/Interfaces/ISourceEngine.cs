using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// Interface for source operations.
    /// </summary>
    public interface ISourceEngine
    {
        /// <summary>
        /// Gets all source states for the current user.
        /// </summary>
        Task<ActionResponse<SourceState[]>> GetUserSourceStates();
        
        /// <summary>
        /// Gets a source config by id.
        /// </summary>
        Task<ActionResponse<SourceConfig>> GetSourceConfig(string id);

        /// <summary>
        /// Sets the source state.
        /// </summary>
        Task<ActionResponse<bool>> SetSourceState(SourceState state);

        /// <summary>
        /// Gets the accounts for source.
        /// </summary>
        Task<ActionResponse<Account[]>> GetAccounts(string sourceName);

        /// <summary>
        /// Adds or updates a source config.
        /// </summary>
        Task<ActionResponse<SourceConfig>> AddUpdateConfig(SourceConfig sourceConfig);

        /// <summary>
        /// Deletes the account of the given source config.
        /// </summary>
        Task<ActionResponse<bool>> DeleteAccount(SourceConfig config);

        /// <summary>
        /// Closes all the given positions in one call.
        /// </summary>
        Task<ActionResponse<bool>> ClosePositions(PositionData[] positionDatas);
        
        /// <summary>
        /// Gets the full content of the given news item.
        /// </summary>
        Task<ActionResponse<NewsData>> GetFullNews(NewsData news);
        
        /// <summary>
        /// Gets all news.
        /// </summary>
        Task<ActionResponse<NewsData[]>> GetAllNews();

        /// <summary>
        /// Clears all news.
        /// </summary>
        Task<ActionResponse<bool>> ClearNews();
        
        /// <summary>
        /// Sets the given account as the default account.
        /// </summary>
        Task<ActionResponse<bool>> UpdateDefaultAccount(Account account);
        
        /// <summary>
        /// Gets the node configs.
        /// </summary>
        Task<ActionResponse<NodeConfig[]>> GetNodeConfigs();

    }
}
