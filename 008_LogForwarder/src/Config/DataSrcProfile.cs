/*
 * Gives each data source its own INI profile in the profiles folder under IniWrapper.WorkingDir,
 * created from default.ini on first use, and loads per-event settings from it. GetAllEventSetting
 * takes the event definitions from events.ini and reads each one's matching profile section into
 * an EventSettingItem. A section with no keys is first seeded with defaults by AddNewSettings and
 * written to disk. The resulting list is what FindEventSetting searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace LogForwarder.Config
{
    /// <summary>
    /// 提供每一個資料來源的組態檔讀寫功能實作．
    /// </summary>
    class DataSrcProfile : IniWrapper
    {
        const string DATA_SOURCE_DEFAULT_PROFILE_NAME = "default.ini";
        const string DATA_SOURCE_PROFILE_FILE_FORMAT = "{0}.ini";
        const string DTAT_SOURCE_PROFILE_FOLDER_NAME = "profiles";

        List<EventSettingItem> _eventSettingList;
        
        public List<EventSettingItem> EventSettingList { 
            get { return _eventSettingList; }
            set { _eventSettingList = value; }
        }
            
        /// <summary>
        /// LoadCreateProfile runs before the base constructor, so the profile file exists by the
        /// time IniWrapper builds its path; WorkingDir must already be set.
        /// </summary>
        public DataSrcProfile(string srcName) : base (LoadCreateProfile(srcName))
        {
            _eventSettingList = new List<EventSettingItem>();
        }

        static string LoadCreateProfile(string srcName) {
            string prefixPath = string.Format("{0}\\{1}\\", WorkingDir, DTAT_SOURCE_PROFILE_FOLDER_NAME);
            string profileName = string.Format(DATA_SOURCE_PROFILE_FILE_FORMAT, srcName);
            // 針對資料庫名稱帶有相對路徑時，將"\"轉換成"_"．
            profileName = profileName.Replace('\\', '_');
            profileName = profileName.Replace('/', '_');

            // For srcName "db/app" the name becomes "db_app.ini" and the full path
            // "<WorkingDir>\profiles\db_app.ini".
            string fullPath = prefixPath + profileName;

            // 檢查檔案是否存在．
            if (!File.Exists(fullPath))
            {
                string strTemplatePath = prefixPath + DATA_SOURCE_DEFAULT_PROFILE_NAME;

                // File.Copy throws if default.ini is missing from the profiles folder, so
                // construction fails instead of going on without a profile.
                File.Copy(strTemplatePath, fullPath);
            }

            
            // Returns the path relative to WorkingDir, because IniWrapper adds the WorkingDir
            // prefix itself.
            return string.Format("{0}\\{1}" , DTAT_SOURCE_PROFILE_FOLDER_NAME , profileName);
        }

        public int SectionCount
        {
            get { string[] sections; return GetAllSectionNames(out sections); }
        }

        /// <summary>
        /// Every SetValue writes the file at once, so there is nothing left to save.
        /// </summary>
        public void SaveValue()
        {
        }

        public EventSettingItem FindEventSetting(string sectionName)
        {
            // Returns the first entry whose section name matches exactly, or null when none does.
            EventSettingItem foundIt = _eventSettingList.Find(delegate (EventSettingItem item) { return item.SectionName == sectionName; });

            return foundIt;
        }

        /// <summary>
        /// The ref arrays are replaced only for types 3, 4 and 5. For any other type they stay as
        /// passed in and 0 is returned, so nothing is written.
        /// </summary>
        int AddNewSettings(EventInfoItem info , EventSettingItem setting, ref string[] keys, ref string[] values) { 
            int valueCount = 0;

            Form1.DebugLog.DebugFormat("AddNewSettings : infoType({0})", info.InfoType);
            switch (info.InfoType) { 
                case (int)EventInfoDataType.TYPE_Event_OccurrenceDateTime:
                case (int)EventInfoDataType.Type_EVENT_OCCURRENCE_DATETIME_NO_CHECK_ON_RESTART:
                    // The keys are event_id, enable and a key named by the event's "param" value.
                    // Enable starts at "0", so a seeded section begins disabled.
                    keys = new string [] {"event_id" , "enable" , info.Parameter};
                    values = new string [] {info.EventId, "0", ""};
                    valueCount = 3;
                        
                    if (info.InfoType == (int)EventInfoDataType.Type_EVENT_OCCURRENCE_DATETIME_NO_CHECK_ON_RESTART)
                    {
                        // Only type 5 copies the event's param_value into that key; type 3 leaves
                        // it blank.
                        values[2] = info.GetCFG("param_value");
                    }
                    break;
                case (int)EventInfoDataType.Type_HEXADECIMAL:
                    // Example: param_id "last_id" and param_time "last_time" give the keys
                    // event_id, enable, last_id and last_time, with the values id, "0", "0" and
                    // "".
                    keys = new string [] {"event_id" , "enable" , info.GetCFG("param_id") , info.GetCFG("param_time")};
                    values = new string [] {info.EventId, "0", "0" , ""};
                    valueCount = 4;

                    break;
            }
            
            if (valueCount > 0) {

                AppendNewSetting();
                
                for (int valueIdx = 0; valueIdx < valueCount; valueIdx++) {
                    Form1.DebugLog.DebugFormat("Write new settings ==> Section Name : {0}, key : {1}, value : {2}" , setting.SectionName , keys[valueIdx] , values[valueIdx]);
                    SetValue(setting.SectionName , keys[valueIdx] , values[valueIdx]);
                }
            }
            
            return valueCount;
        }
        
        public void GetAllEventSetting(List<EventInfoItem> infoList)
        {
            // If the profile file is missing, nothing is added and the list stays as it was.
            if (ConfigFile.CheckFileExist())
            {
                // Entries are appended, not replaced, so calling this twice leaves duplicates in
                // the list.
                foreach (EventInfoItem info in infoList)
                {
                    EventSettingItem settingItem = new EventSettingItem(info.SectionName);
                    Form1.DebugLog.DebugFormat("Config file = {0}", ConfigFile.FileName);

                    string[] names;
                    string[] values;

                    int countValus = ConfigFile.GetAllKeyValues(settingItem.SectionName, out names, out values);

                    Form1.DebugLog.DebugFormat("GetAllEventSetting ==> Section Name : {0}, count : {1}", settingItem.SectionName, countValus);
                    if (countValus == 0)
                    {
                        Form1.DebugLog.DebugFormat("info data count = {0}" , info.Count);

                        // Seeds defaults for a section the profile lacks. The returned count lets
                        // AddCFG below copy the same keys and values into memory; for an unknown
                        // type it is 0 and the item stays empty.
                        countValus = AddNewSettings(info, settingItem, ref names, ref values);
                    }

                    settingItem.AddCFG(countValus, ref names, ref values);

                    _eventSettingList.Add(settingItem);
                }
            
            }
        }
    }
}
