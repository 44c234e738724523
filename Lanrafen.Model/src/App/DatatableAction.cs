/*
 * Table model for a UI: fixed column headers, rows of T values keyed by a row label, and named
 * actions that can be run by key. Rows and actions are stored separately. Clear empties both.
 */
using System;
using System.Collections.Generic;

namespace Lanrafen.Model.App
{
    public class DataRow<T>
    {
        /// <summary>
        /// The setters are internal, so only code in this assembly fills rows; UIDataTable.Add is
        /// how that happens.
        /// </summary>
        public T[] Value { get; internal set; }
        public string Key { get; internal set; }
        
    }

    public class UIDataTable<T>
    {
        public string Comment { get; set; }
        public bool HasAction { get; private set; }
        public List<DataRow<T>> DataSet { get; }

        public  Dictionary<string, Action> Actions { get; }
        public string[] DataColumns { get; }

        public UIDataTable(params string[] columns)
        {
            Actions = new Dictionary<string, Action>();
            DataColumns = columns;
            DataSet = new List<DataRow<T>>();
        }
        /// <summary>
        /// Registers an action under a row key. The first action for a key wins, but HasAction is
        /// set to true either way.
        /// </summary>
        public void Add(string row, Action action)
        {
            Actions.TryAdd(row, action);
            HasAction = true;
        }

        /// <summary>
        /// Null or empty input adds nothing. When the value count differs from the column count,
        /// the values are copied into a new array; with 3 columns, Add("a", 1, 2) stores a
        /// 2-element copy. When the counts match, the passed array itself is stored.
        /// </summary>
        public void Add(string row, params T[] datas)
        {
            if (datas == null || datas.Length == 0)
            {
                return;
            }
            if (datas.Length != DataColumns.Length)
            {
                var data = new T[datas.Length];
                for (int i = 0; i < datas.Length; i++)
                {
                    data[i] = datas[i];
                }
                DataSet.Add(new DataRow<T> { Key = row, Value = data });
                return;
            }
            DataSet.Add(new DataRow<T> { Key = row, Value = datas });
        }
        public void Clear()
        {
            DataSet.Clear();
            Actions.Clear();
        }

        /// <summary>
        /// An unknown key does nothing. A known key runs its action synchronously on the caller's
        /// thread.
        /// </summary>
        public void RunAction(string key)
        {
            if(Actions.TryGetValue(key, out Action action))
            {
                action();
            }
        }

    }
}
