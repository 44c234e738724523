using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lanrafen.Model.Interfaces
{
    /// <summary>
    /// Interface for common API Service
    /// </summary>
    public interface ICommonAPIService
    {
        /// <summary>
        /// Expands the instrument group asynchronous.
        /// </summary>
        /// <param name="instrumentGroup">The instrument group.</param>
        Task ExpandInstrumentGroupAsync(SourceInstrumentGroup instrumentGroup);
        /// <summary>
        /// Gets the nordnet instrument group asynchronous.
        /// </summary>
        Task<SourceInstrumentGroup[]> GetNordnetInstrumentGroupAsync();
        /// <summary>
        /// Gets the binance data.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <param name="config">The instrument configuration.</param>
        Task<Bucket[]> GetBinanceHistory(DateTime dateTime, InstrumentConfig config);
        /// <summary>
        /// Gets the historical daily data.
        /// </summary>
        /// <param name="curDataRange">The cur data range.</param>
        /// <param name="end">The end.</param>
        /// <param name="config">The instrument configuration.</param>
        Task<Bucket[]> GetHistoricalDailyData(DateTime curDataRange, DateTime end, InstrumentConfig config);
        /// <summary>
        /// Gets the divident values.
        /// </summary>
        Task<DividentData[]> GetDividentValues();
        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <param name="payload">The payload.</param>
        Task<string> GetNordnetData(string payload);
        /// <summary>
        /// Gets the nordnet derivates.
        /// </summary>
        /// <param name="symbol">The symbol.</param>
        Task<InstrumentConfig[]> GetNordnetDerivates(string symbol);
        /// <summary>
        /// Gets the nordnet underlyings.
        /// </summary>
        Task<InstrumentConfig[]> GetNordnetUnderlyings();
        /// <summary>
        /// Retrieving all Market information
        /// </summary>
        /// <param name="activeSource"></param>
        Task<Dictionary<string, TickerInfo[]>> GetAllMarketInfoAsync(string[] activeSource);
        /// <summary>
        /// Takes no arguments, so nothing here selects a source, symbol or time range.
        /// </summary>
        Task<JlpResponseData> GetJlpResponseData();
        /// <summary>
        /// Returns the same InstrumentConfig type as the Nordnet lookups.
        /// </summary>
        Task<InstrumentConfig[]> GetDriftSwapMarkets();
        /// <summary>
        /// Gets the time templates.
        /// </summary>
        Task<TimeTemplate[]> GetNordnetTimeTemplates();
        /// <summary>
        /// Gets the polymarket data.
        /// </summary>
        /// <param name="userName">The userName.</param>
        /// <param name="identifiers">The identifiers.</param>
        Task<DigitalMarketContainer[]> GetPolymarketLiveDigitalMarketsAsync(
                string userName,
                string[] identifiers);

        /// <summary>
        /// Takes the same userName and identifiers as GetPolymarketLiveDigitalMarketsAsync, but
        /// returns one DigitalData per string key instead of containers.
        /// </summary>
        Task<Dictionary<string, DigitalData>> GetPolymarketDigitalMetadataAsync(
            string userName,
            string[] identifiers);
    }
}
