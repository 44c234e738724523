/*
 * Base for chart producers: a subclass supplies data by overriding GetChartData or
 * GetChartDatasAsync, while CreateHandler turns the engine's descriptive settings into a
 * ChartHandler. RequireReset marks the engine for a rebuild.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Interfaces;

namespace Lanrafen.Model.Configs
{
    public abstract class ChartEngine
    {
        public ChartHandlerType ChartType { get; set; }

        public string Identifier { get; set; }     

        public string DisplayName { get; set; }

        /// <summary>
        /// BuiltOn and LastUpdate both start at the UTC time the instance is created.
        /// </summary>
        public DateTime BuiltOn { get; set; } = DateTime.UtcNow;

        public int Precision { get; set; } = 2;

        public bool Normalized { get; set; }

        public string GroupName { get; set; }        

        public string SourceName { get; set; }

        public string Color { get; set; }      

        public DateTime LastUpdate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// The setter is protected, so outside a subclass only RequireReset changes this; nothing
        /// in this class sets it back to false.
        /// </summary>
        public bool Reset { get; protected set; }

        public bool NoHistory { get; set; }       

        /// <summary>
        /// The base version throws, so every engine whose data is requested must override it.
        /// </summary>
        public virtual ChartContent GetChartData()
        {
            throw new Exception();
        }      

        public virtual Task<ChartContent[]> GetChartDatasAsync(IHistoryService service, int bucketSize, DateTime start, DateTime end)
        {
            throw new Exception();
        }

        /// <summary>
        /// SourceName goes to the handler's Source, and NodeName is read from the shared local
        /// config at call time rather than stored on the engine.
        /// </summary>
        public ChartHandler CreateHandler()
        {
            return new ChartHandler()
            {
                Identifier = Identifier,
                DisplayName = DisplayName,
                GroupName = GroupName,
                Precision = Precision,
                NoHistory = NoHistory,
                ChartType = ChartType,
                Source = SourceName,
                NodeName = AppConstants.LocalConfig.NodeName
            };
        }

        public void RequireReset()
        {
            Reset = true;
            // Restamping BuiltOn records when the reset was requested.
            BuiltOn = DateTime.UtcNow;
        }
    }
}
