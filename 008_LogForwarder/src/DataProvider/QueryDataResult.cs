/*
 * Holds one query's output: the column names in Fields, the data rows as QueryDataRow objects, and
 * key lists built from a configuration section. SqlDbProvider fills Fields from the first row and
 * appends the rows. Fields2Keys must run after that, since it walks Fields to look up each name's
 * Key and CALLEDOR_Key. The CEF header dictionary is only stored and replaced here.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using LogForwarder.Config;

namespace LogForwarder.DataProvider
{
    class QueryDataResult
    {
        /// <summary>
        /// Column names in reader order; the provider overloads differ on trimming and on renaming
        /// from a section.
        /// </summary>
        List<string> _field = new List<string>();
        List<string> _ltKey = new List<string>();
        List<string> _ltCALLEDORKey = new List<string>();
        List<QueryDataRow> _result = new List<QueryDataRow>();
        private Dictionary<string, string> _dicCEFheader = new Dictionary<string, string>();

        public Dictionary<string, string> DicCEFheaders
        {
            get { return _dicCEFheader; }
            set { _dicCEFheader = value; }
        }

        public List<string> Fields
        {
            get
            {
                return _field;
            }
        }

        public List<string> Keys
        {
            get
            {
                return _ltKey;
            }
        }

        public List<string> CALLEDORKeys
        {
            get
            {
                return _ltCALLEDORKey;
            }
        }

        /// <summary>
        /// An index at or past the end of the list gives an empty string; a negative index throws
        /// from the List.
        /// </summary>
        public string GetCALLEDORKey(int index)
        {
            Form1.DebugLog.DebugFormat("SQL:QueryData::GetCALLEDORKey : {0}", index);
            if (index < CALLEDORKeys.Count)
            {
                return CALLEDORKeys[index];
            }
            return string.Empty;
        }

        public int Count
        {
            get
            {
                return _result.Count;
            }
        }

        /// <summary>
        /// Unlike GetCALLEDORKey, there is no range check here, so an out-of-range index throws.
        /// </summary>
        public QueryDataRow this[int index]
        {
            get
            {
                return _result[index];
            }

            set
            {
                _result[index] = value;
            }
        }

        /// <summary>
        /// Rows are not checked against Fields, so a row can be shorter or longer than the list of
        /// names.
        /// </summary>
        public void Add(QueryDataRow row)
        {
            _result.Add(row);
        }

        /// <summary>
        /// Appends to Keys and CALLEDORKeys, so a second call duplicates them. An empty sectionName or
        /// a missing section adds nothing. Fields without a Key, and blank keys, are skipped, so
        /// positions need not line up with Fields. With fields a, b, c where only b and c have
        /// keys, Keys[0] belongs to Fields[1].
        /// </summary>
        public void Fields2Keys(string sectionName)
        {
            Form1.DebugLog.DebugFormat("SQL:QueryData::scetion name : {0}", sectionName);
            FormatConfiguration section = null;
            if (sectionName != string.Empty)
            {
                section = (FormatConfiguration)ConfigurationManager.GetSection(sectionName);
            }
            for(int i = 0; i < Fields.Count; ++i)
            {
                string strField = Fields[i];
                // CALLEDOR_Key is read only inside this branch, so a format entry without a Key
                // contributes to neither list.
                if (section != null &&
                    section.Formats[strField] != null &&
                    section.Formats[strField].Key != null)
                {
                    Form1.DebugLog.DebugFormat("SQL:Fields2Keys::custom Key name : [{0}] - [{1}]", strField, section.Formats[strField].Key);
                    if (section.Formats[strField].Key.Trim() != string.Empty)
                    {
                        Keys.Add(section.Formats[strField].Key.Trim());
                    }
                    // Added independently of the Key check above, so an entry with a blank Key but
                    // a CALLEDOR_Key grows only CALLEDORKeys, and the two lists can differ in
                    // length.
                    if (section.Formats[strField].CALLEDOR_Key.Trim() != string.Empty)
                    {
                        CALLEDORKeys.Add(section.Formats[strField].CALLEDOR_Key.Trim());
                    }
                }
            }
        }
    }
}
