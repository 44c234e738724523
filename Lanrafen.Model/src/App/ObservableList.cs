using System.Collections.Generic;
using System.Collections.Specialized;

namespace Lanrafen.Model.App
{
    /// <summary>
    /// A List&lt;T&gt; whose ordinary edits raise no event. Only CompleteUpdate raises
    /// CollectionChanged, with a Reset action, so callers make a batch of changes and then call it
    /// once.
    /// </summary>
    public class ObservableList<T>  : List<T>
    {
        public virtual event NotifyCollectionChangedEventHandler CollectionChanged;

        public void CompleteUpdate()
        {
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

    }
}
