using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// Interface for history operations.
    /// </summary>
    public interface IHistoryEngine
    {
        /// <summary>
        /// Creates an export-action.
        /// </summary>
        Task<ActionResponse<string>> CreateExportAction(HistoryRequest request);

        /// <summary>
        /// Gets historical order data.
        /// </summary>
        Task<ActionResponse<TradeOrderData[]>> GetTradeOrderDatas(HistoryRequest request);
        
        /// <summary>
        /// Gets historical order data.
        /// </summary>
        Task<ActionResponse<OrderData[]>> GetOrderDatas(HistoryRequest request);

        /// <summary>
        /// Gets historical price data.
        /// </summary>
        Task<ActionResponse<PriceData[]>> GetPriceDatas(HistoryRequest request);

        /// <summary>
        /// Gets historical buckets data.
        /// </summary>
        Task<ActionResponse<Bucket[]>> GetPriceBuckets(HistoryRequest request);
        
        /// <summary>
        /// Gets historical trade buckets data.
        /// </summary>
        Task<ActionResponse<Bucket[]>> GetTradeBuckets(HistoryRequest request);

        /// <summary>
        /// Gets historical ticker info data.
        /// </summary>
        Task<ActionResponse<TickerInfo[]>> GetTickerInfos(HistoryRequest request);
        
        /// <summary>
        /// Gets historical funding payment data.
        /// </summary>
        Task<ActionResponse<FundingPaymentData[]>> GetFundingPaymentDatas(HistoryRequest request);
        
        /// <summary>
        /// Searches for chart handlers based on the search text.
        /// </summary>
        Task<ActionResponse<ChartHandler[]>> SearchChartHandler(string searchText);
        
        /// <summary>
        /// Gets a list of chart handler by its identifiers
        /// </summary>
        Task<ActionResponse<ChartHandler[]>> GetChartHandler(ChartHandler[] names);

        /// <summary>
        /// Gets all strategy handlers.
        /// </summary>
        Task<ActionResponse<ChartHandler[]>> GetStrategyHandlers(string strategyId);

        /// <summary>
        /// Gets all instrument handlers.
        /// </summary>
        Task<ActionResponse<ChartHandler[]>> GetInstrumentHandlers(string identifier);

        /// <summary>
        /// Gets chart data for a specific handler.
        /// </summary>
        Task<ActionResponse<ChartContent[]>> GetHistoryDatas(ChartHandler handler);
        
        /// <summary>
        /// Gets historical order data for strategy.
        /// </summary>
        Task<ActionResponse<OrderData[]>> GetStrategyOrderDatas(StrategyInfo info);
        
        /// <summary>
        /// Exports all trades to a export file.
        /// </summary>
        Task<ActionResponse<TradeInformation[]>> ExportTrades(HistoryRequest historyRequest);
    }
}
