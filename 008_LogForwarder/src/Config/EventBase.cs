/*
 * Holds one INI section's key/value pairs in a NameValueCollection. Its typed lookups fall back to
 * 0 or false when a key is absent or cannot be parsed.
 */
using System.Collections.Specialized;

namespace LogForwarder.Config
{
    class EventBase
    {
        string _sectionName;
        NameValueCollection _cfgList;
        
        public string SectionName { get { return _sectionName; } }
        public string EventId { get { return GetCFG("event_id"); } }
        public string Parameter { get { return GetCFG("param");  } }
        public int Count { get { return _cfgList.Count; } }
        
        public EventBase(string sectionName) {
            _sectionName = sectionName;
            _cfgList = new NameValueCollection();
        }

        ~EventBase() { 
        }

        public void SetCFG(string name , string value) {
            _cfgList.Set(name, value);
        }

        /// <summary>
        /// Add keeps earlier values: adding a key twice makes GetCFG return both values joined by a
        /// comma, whereas SetCFG replaces the old value.
        /// </summary>
        public void AddCFG(string name, string value) {
            _cfgList.Add(name, value);
        }

        /// <summary>
        /// Both arrays must hold at least count entries.
        /// </summary>
        public void AddCFG(int count , ref string[] names , ref string[] values) {
            for (int idx = 0; idx < count ; idx++)
            {
                _cfgList.Add(names[idx], values[idx]);
            }
        }

        public string GetCFG(string name) {
            return _cfgList.Get(name);
        }

        /// <summary>
        /// Example: "12" gives 12, while a missing key or "abc" gives 0, since TryParse writes 0
        /// when it fails.
        /// </summary>
        public int GetIntCFG(string name) {
			int rv = 0;
			string str = _cfgList.Get(name);
			if (null != str)
                int.TryParse(str, out rv);
            
			return rv;
		}

        /// <summary>
        /// Only "true" or "false" parse, in any letter case; "1" yields false.
        /// </summary>
        public bool GetBoolCFG(string name) {
			bool rv = false;
			string str = _cfgList.Get(name);
			if (null != str)
                bool.TryParse(str, out rv);
            
			return rv;
        }
    }
}
