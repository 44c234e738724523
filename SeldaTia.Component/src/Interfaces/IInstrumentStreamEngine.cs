using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using SeldaTia.Component.Containers;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// Interface for instrument stream operations.
    /// </summary>
    public interface IInstrumentStreamEngine
    {
        //Market Data

        Task<InstrumentContainer> GetInstrumentContainer(string identifier);
        /// <summary>
        /// Batch form of GetInstrumentContainer. Takes several identifiers in one call.
        /// </summary>
        Task<InstrumentContainer[]> GetInstrumentContainers(string[] identifiers);
        /// <summary>
        /// Gets the digital market containers for the given identifiers.
        /// </summary>
        Task<DigitalMarketContainer[]> GetDigitalMarkets(string[] identifiers);

        /// <summary>
        /// The result is nullable, so callers must handle a container that has no order book data.
        /// </summary>
        Task<OrderBookData?> GetOrderbookData(InstrumentContainer container);

        /// <summary>
        /// Gets the current bucket for the given configs.
        /// </summary>
        Task<Bucket[]> GetCurrentBucket(List<InstrumentConfig> configs);

        /// <summary>
        /// Subscribes to one or more instruments by ID.
        /// </summary>
        Task<string[]> SubscribeInstruments(string[] identifiers);

        /// <summary>
        /// Subscribe to an aggregated instrument config
        /// </summary>
        Task<InstrumentContainer?> SubscribeInstrumentsAggregated(AggreatedInstrumentConfig data);
        
        /// <summary>
        /// Subscribes to the ticker described by the price info. The members of this interface
        /// return plain values instead of an ActionResponse.
        /// </summary>
        Task<bool> SubscribeTicker(PriceInfo priceInfo);
        
        /// <summary>
        /// Activates a digital strategy.
        /// </summary>
        Task<DigitalStrategyStatus> ActivateDigitalStrategy(DigitalStrategyRequest request);
        /// <summary>
        /// Deactivates a digital strategy by id and returns its status.
        /// </summary>
        Task<DigitalStrategyStatus> DeactivateDigitalStrategy(string strategyId);
        /// <summary>
        /// Gets the statuses of all digital strategies.
        /// </summary>
        Task<DigitalStrategyStatus[]> GetDigitalStrategyStatuses();
    }
}
