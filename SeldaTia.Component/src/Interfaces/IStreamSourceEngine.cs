/*
 * Declares asynchronous operations on stream sources: refreshing an account, listing source
 * states, setting a stream delay and checking a named node.
 */
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;

namespace SeldaTia.Component.Interfaces
{
    public interface IStreamSourceEngine
    {
        public Task<Account> GetUpdatedAccountInfo(Account account);
        public Task<SourceState[]> GetSourceStates();
        public Task<bool> SetStreamDelay(int delay);
        public Task<bool> CheckStream(string node);
    }
}
