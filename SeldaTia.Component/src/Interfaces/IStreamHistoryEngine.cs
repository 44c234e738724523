/*
 * Declares one asynchronous call that returns chart content for a given chart handler.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;

namespace SeldaTia.Component.Interfaces
{
    public interface IStreamHistoryEngine
    {
        public Task<ChartContent> GetCurrentData(ChartHandler handler);
    }
}
