/*
 * Tracks cursor columns by position in a query row. Each CursorData binds a field name to a column
 * index and the latest value, and an index of -1 means the column has not been located yet.
 * CursorDataEx keeps a list of these bindings. AddData stores copies, while the indexer hands back
 * the stored instance, so SqlDbProvider.QueryDataEx can set each index in place from the first
 * row's column names. After that, UpdateData(QueryDataRow) refreshes every located value from a
 * fetched row, and GetFieldIndex looks up an index by name.
 */
using System.Collections.Generic;

namespace LogForwarder.DataProvider
{
    public class CursorData
    {
        /// <summary>
        /// Stays -1 until a provider finds the column, and UpdateData(QueryDataRow) skips any entry
        /// whose index is below 0.
        /// </summary>
        public int _idxField = -1;
        public string _strField = string.Empty;
        public string _strValue = string.Empty;

        public CursorData() { }
        /// <summary>
        /// Copies all three fields, so the new entry shares no state with data.
        /// </summary>
        public CursorData(CursorData data)
        {
            _idxField = data._idxField;
            _strField = data._strField;
            _strValue = data._strValue;
        }
    }
    public class CursorDataEx
    {
        private List<CursorData> ltData = new List<CursorData>();
        bool readOnly = false;

        public CursorDataEx() { }

        public int Count
        {
            get { return ltData.Count; }
        }

        public bool ReadOnly
        {
            get
            {
                return readOnly;
            }
            set
            {
                readOnly = value;
            }
        }

        public void AddData(int index, string field, string value)
        {
            CursorData data = new CursorData();
            data._idxField = index;
            data._strField = field;
            data._strValue = value;
            AddData(data);
        }

        /// <summary>
        /// Stores a copy, so later changes to data don't reach the list and changes made through
        /// the list don't reach data.
        /// </summary>
        public void AddData(CursorData data)
        {
            ltData.Add(new CursorData(data));
        }

        /// <summary>
        /// Returns the stored object itself, not a copy, so callers can update it in place. An
        /// index at or past Count gives null; a negative index goes on to the List and throws.
        /// </summary>
        public CursorData this[int index]
        {
            get 
            {
                if (index < Count)
                {
                    return ltData[index];
                }
                return null; 
            }
        }

        /// <summary>
        /// Sets every entry with that exact field name, not only the first; with no match nothing
        /// changes.
        /// </summary>
        public void UpdateData(string field, string value)
        {
            foreach (CursorData data in ltData)
            {
                if (data._strField == field)
                {
                    data._strValue = value;
                }
            }
        }

        /// <summary>
        /// Copies column _idxField of the row into each entry whose index lies inside the row. With
        /// row ["a","b","c"], an entry at 2 gets "c", and an entry at 3 or -1 keeps its old value.
        /// </summary>
        public void UpdateData(QueryDataRow result)
        {
            foreach (CursorData data in ltData)
            {
                if (data._idxField >= 0 &&
                    data._idxField < result.Count)
                {
                    Form1.DebugLog.DebugFormat(
                        "[Before updating parameter value] index = {0}, field = {1}, value = {2}",
                        data._idxField,
                        data._strField,
                        data._strValue);

                    data._strValue = result[data._idxField];

                    Form1.DebugLog.DebugFormat(
                        "[After updating parameter value] value = {0}",
                        data._strValue);
                }
            }
        }

        /// <summary>
        /// Returns the index of the first entry with that exact name, which is still -1 if its
        /// column was never found; a name not in the list also gives -1.
        /// </summary>
        public int GetFieldIndex(string field)
        {
            foreach (CursorData data in ltData)
            {
                if (data._strField == field)
                {
                    return data._idxField;
                }
            }
            return -1;
        }

    }
}
