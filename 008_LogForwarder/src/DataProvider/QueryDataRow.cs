/*
 * Holds one result row as strings in column order, filled by SqlDbProvider. The indexer's getter
 * and setter pass straight to the List, so an out-of-range index throws.
 */
using System.Collections.Generic;

namespace LogForwarder.DataProvider
{
    public class QueryDataRow {
        List<string> _row = new List<string>();

        public int Count
        {
            get
            {
                return _row.Count;
            }
        }

        public string this[int index]
        {
            get
            {
                return _row[index];
            }

            set
            {
                _row[index] = value;
            }
        }

        public void Add(string item)
        {
            _row.Add(item);
        }

        /// <summary>
        /// Returns a new array, so changing the array leaves the row unchanged.
        /// </summary>
        public string[] ToArray()
        {
            return _row.ToArray();
        }
    }
}
