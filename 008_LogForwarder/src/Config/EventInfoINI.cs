/*
 * Loads every section of events.ini into EventInfoItem objects and groups their names by
 * format-support flags. GetAllEventInfo must run first; until then GetSupportedLogTypes returns
 * both keys with empty lists.
 */
using System;
using System.Collections.Generic;

using log4net;

namespace LogForwarder.Config
{
    class EventInfoINI : IniWrapper
    {
        const string EnableValue_1 = "1";
		// static variables and methods
        static readonly ILog _log = LogManager.GetLogger(typeof(EventInfoINI));


        List<EventInfoItem> _infoList;
        
        public List<EventInfoItem> InfoList { get { return _infoList; } }
        
        public EventInfoINI() : base("events.ini") {
            _infoList = new List<EventInfoItem>();
        }

        ~EventInfoINI() { 
        
        }

        /// <summary>
        /// Each call appends to InfoList without clearing it, so a second call duplicates every
        /// item.
        /// </summary>
        public void GetAllEventInfo() {
            _log.DebugFormat("==> GetAllEventInfo");

            _log.DebugFormat("Config file = {0}", ConfigFile.FileName);

            if (ConfigFile.CheckFileExist())
            {
                string[] subKeys;

                int sectionCount = ConfigFile.GetAllSectionNames(out subKeys);

                _log.InfoFormat("{0} events loaded.", sectionCount);

                // Every key/value pair of the section is copied verbatim into the item; the type
                // and flags are parsed later, when they are asked for.
                foreach (string sectionName in subKeys)
                {
                    EventInfoItem infoItem = new EventInfoItem(sectionName);

                    string[] names , values;
                    int countValus = ConfigFile.GetAllKeyValues(infoItem.SectionName , out names, out values);

                    Form1.DebugLog.DebugFormat("Section Name = {0}, key count = {1}", infoItem.SectionName, countValus);
                    for (int i = 0; i < countValus; i++)
                    {
                        Form1.DebugLog.DebugFormat("Key Name = {0}, value = {1}", names[i], values[i]);
                    }
                    
                    infoItem.AddCFG(countValus, ref names, ref values);

                    _infoList.Add(infoItem);
                }            
            }
            else
            {
                // A missing file only logs an error, and InfoList stays as it was.
                Form1.DebugLog.ErrorFormat("Config file does not exist, path = {0}" , ConfigFile.FileName);
            }
        }

        /// <summary>
        /// Get supportted event ID list.
        /// </summary>
        /// <returns></returns>
        public Dictionary<string,List<string>> GetSupportedLogTypes()
        {
            // Returns the keys "support_CEF_format" and "support_CM_format". Each maps to the
            // names of the sections whose flag is set.
            Dictionary<string, List<string>> dic = new Dictionary<string, List<string>>();

            if (this._infoList != null)
            {
                List<string> lstCEF = new List<string>();
                List<string> lstCM = new List<string>();

                string strSupportedCEF = "";
                string strSupportedCM = "";

                foreach( EventInfoItem item in this._infoList )
                {
                    strSupportedCEF = item.GetCFG("support_CEF_format");
                    strSupportedCM = item.GetCFG("support_CM_format");

                    Form1.DebugLog.DebugFormat("section= {0} ; strSupportedCEF = {1} ; strSupportedCM = {2}", item.SectionName, strSupportedCEF, strSupportedCM);

                    // Only the exact string "1" counts. A missing key gives null, and values such
                    // as " 1", "true" or "0" also count as unsupported.
                    if (EnableValue_1.Equals( strSupportedCEF ) )
                    {
                        lstCEF.Add(item.SectionName);
                    }
                    
                    // The two flags are checked independently, so a section with both flags set
                    // appears in both lists. For example, CEF=1 and CM=0 put the section only in
                    // the CEF list.
                    if (EnableValue_1.Equals( strSupportedCM ))
                    {
                        lstCM.Add(item.SectionName);
                    }
                }

                dic.Add("support_CEF_format", lstCEF);
                dic.Add("support_CM_format", lstCM);

            }

            return dic;
        }
        
    }
}
