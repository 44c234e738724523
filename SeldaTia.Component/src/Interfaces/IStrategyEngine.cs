using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Containers;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// Interface for strategy operations.
    /// </summary>
    public interface IStrategyEngine
    {
        /// <summary>
        /// Gets the default strategy configs.
        /// </summary>
        Task<ActionResponse<StrategyConfig[]>> GetDefaultConfigs();

        /// <summary>
        /// Gets all strategies statuses
        /// </summary>
        Task<ActionResponse<StrategyData[]>> ListStrategy();

        /// <summary>
        /// Returns strategy configs, not the strategy data that ListStrategy returns.
        /// </summary>
        Task<ActionResponse<StrategyConfig[]>> GetVirtaulStrategiesHistory();

        /// <summary>
        /// Searches strategies by the given text.
        /// </summary>
        Task<ActionResponse<StrategyData[]>> Search(string search);

        /// <summary>
        /// Gets the configs of a strategy type, selected by its type name.
        /// </summary>
        Task<ActionResponse<StrategyConfig[]>> GetConfigsByStrategyType(string typeName);

        /// <summary>
        /// Same as GetConfigsByStrategyType, but returns the default configs for the type.
        /// </summary>
        Task<ActionResponse<StrategyConfig[]>> GetDefaultConfigsByStrategyType(string typeName);

        /// <summary>
        /// Gets config for the selected strategy based on its id
        /// </summary>
        Task<ActionResponse<StrategyConfig>> GetConfig(string id);

        /// <summary>
        /// Registers a strategy.
        /// </summary>
        Task<ActionResponse<bool>> RegisterStrategy(StrategyConfig strategy);

        /// <summary>
        /// Unregisters a strategy.
        /// </summary>
        Task<ActionResponse<bool>> UnregisterStrategy(string id);

        /// <summary>
        /// Adds or updates a strategy: If the strategy is already present then it will just send a quick update of value changes to config.
        /// </summary>
        Task<ActionResponse<StrategyInfo>> AddUpdateStrategy(StrategyConfig strategy);

        /// <summary>
        /// Deletes a strategy.
        /// </summary>
        Task<ActionResponse<bool>> DeleteStrategy(string id);

        /// <summary>
        /// Closes the position of the strategy held in the given container.
        /// </summary>
        Task<ActionResponse<bool>> CloseStrategyPosition(StrategyContainer container);
        
        /// <summary>
        /// Resets the specified strategy.
        /// </summary>
        Task<ActionResponse<bool>> ResetStrategy(string id);
        
        /// <summary>
        /// Resets indicators and history part the strategy.
        /// </summary>
        Task<ActionResponse<bool>> PartialResetStrategy(string id);
        
        /// <summary>
        /// Sends a position modification request. The response only reports a bool.
        /// </summary>
        Task<ActionResponse<bool>> PositionModRequest(PositionRequest request);
        
        /// <summary>
        /// Chnages the value in StrategyConfig without causing a restart of the strategy.
        /// EG the settings of EMA length.
        /// </summary>
        Task<ActionResponse<StrategyInfo>> QuickUpdate(StrategyConfig strategy);
    }
}
