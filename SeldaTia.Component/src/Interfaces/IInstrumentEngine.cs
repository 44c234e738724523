using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// Interface for instrument operations.
    /// </summary>
    public interface IInstrumentEngine
    {
        /// <summary>
        /// Searches for instruments based on the search text.
        /// </summary>
        Task<ActionResponse<InstrumentConfig[]>> SearchInstrument(string searchText);
        
        /// <summary>
        /// Searches source instruments based on the search text. Returns the same config type as
        /// SearchInstrument.
        /// </summary>
        Task<ActionResponse<InstrumentConfig[]>> SearchSourceInstrument(string searchText);
        
        /// <summary>
        /// Adds or updates an instrument config.
        /// </summary>
        Task<ActionResponse<bool>> AddUpdateInstrumentConfig(InstrumentConfig config);

        /// <summary>
        /// Subscribes to an instrument.
        /// </summary>
        Task<ActionResponse<bool>> SubscribeInstrument(InstrumentConfig config);
        
        /// <summary>
        /// Unsubscribes from an instrument.
        /// </summary>
        Task<ActionResponse<bool>> UnsubscribeInstrument(InstrumentConfig config);
        
        /// <summary>
        /// Subscribes to an order book by instrument identifier instead of by config.
        /// </summary>
        Task<ActionResponse<bool>> SubscribeOrderbook(string identifier);

        /// <summary>
        /// Gets all instrument configurations for the user.
        /// </summary>
        Task<ActionResponse<InstrumentConfig[]>> GetInstrumentConfigs();
        
        /// <summary>
        /// Gets a list of configs by the selected identifiers
        /// </summary>
        Task<ActionResponse<InstrumentConfig[]>> GetSelectedConfigs(string[] identifiers);
        
        /// <summary>
        /// Get a certiain config based on the identifier
        /// </summary>
        Task<ActionResponse<InstrumentConfig>> GetInstrumentConfig(string identifier);
        
        /// <summary>
        /// Gets all instrument groups.
        /// </summary>
        Task<ActionResponse<InstrumentGroup[]>> GetInstrumentGroups();

        /// <summary>
        /// Gets all news for a specific instrument.
        /// </summary>
        Task<ActionResponse<NewsData[]>> GetNewsByInstrument(string identifier);
        
        /// <summary>
        /// Gets the source instrument groups.
        /// </summary>
        Task<ActionResponse<SourceInstrumentGroup[]>> GetNordnetInstrumentGroup();

        /// <summary>
        /// Expands the given source instrument group and returns it in the response.
        /// </summary>
        Task<ActionResponse<SourceInstrumentGroup>> ExpandInstrumentGroup(SourceInstrumentGroup sourceInstrumentGroup);

        /// <summary>
        /// Adds or updates an instrument group. The response returns the group instead of a bool.
        /// </summary>
        Task<ActionResponse<InstrumentGroup>> AddUpdateInstrumentGroup(InstrumentGroup group);

        /// <summary>
        /// Deletes an instrument group.
        /// </summary>
        Task<ActionResponse<bool>> DeleteInstrumentGroup(InstrumentGroup group);

        /// <summary>
        /// Deletes an instrument config.
        /// </summary>
        Task<ActionResponse<bool>> DeleteInstrumentConfig(InstrumentConfig config);

        /// <summary>
        /// Gets market info for each of the given symbols.
        /// </summary>
        Task<ActionResponse<AllMarketInfo[]>> GetAllMarketInfo(string[] symbols);
        
        /// <summary>
        /// Gets all nordnet underlyings.
        /// </summary>
        Task<ActionResponse<InstrumentConfig[]>> GetNordnetUnderlyings();

        /// <summary>
        /// Gets instrument configs for the given symbol.
        /// </summary>
        Task<ActionResponse<InstrumentConfig[]>> GetDeivatives(string symbol);

        /// <summary>
        /// Gets the dividend calendar from Nordnet.
        /// </summary>
        Task<ActionResponse<DividentData[]>> GetNordnetDividents();
    }
}
