/*
 * Base for the INI-backed classes: each instance binds one IniFile at WorkingDir plus a file name
 * and forwards reads and writes to it.
 */
using System.IO;
using LogForwarder.Utilities;

namespace LogForwarder.Config
{
    class IniWrapper
    {
        string _strFileName;
        protected IniFile ConfigFile;

        /// <summary>
        /// Taken once from the current directory. Changing WorkingDir affects only wrappers created
        /// afterwards, because the constructor fixes the full path.
        /// </summary>
        static string strWorkingDir = Directory.GetCurrentDirectory();
        public static string WorkingDir
        {
            set { strWorkingDir = value; }
            get { return strWorkingDir; }
        }

        public IniWrapper(string strFileName)
        {
            _strFileName = strFileName;

            ConfigFile = new IniFile(strWorkingDir + "\\" + _strFileName);
        }

        ~IniWrapper() { 
        
        }
        
        public bool IsFileExist()
        {
            return ConfigFile.CheckFileExist();
        }

        public bool GetValue(string section, string key, ref string value)
        {
            // Always returns true; value is whatever IniReadValue returns.
            value = ConfigFile.IniReadValue(section, key);
            
            return true;
        }
        
        public bool GetIntValue(string section, string key, ref int value)
        {
            // Returns false when the stored text isn't an integer, with value set to 0.
            return int.TryParse(ConfigFile.IniReadValue(section, key), out value);
        }

        public bool SetValue(string section, string key, string value)
        {
            // Each call writes to the file straight away. On failure it logs the file, section,
            // key and value and returns false.
            if (ConfigFile.IniWriteValue(section, key, value))
                return true;
            else
            {
                Form1.DebugLog.ErrorFormat("[Write action failed] File : {0}, Section : {1}, Key : {2}, Value : {3}" , ConfigFile.FileName , section , key ,value);
                return false;
            }
        }

        public int GetAllKeyValue(string section, out string[] keys, out string[] values)
        {
            return ConfigFile.GetAllKeyValues(section, out keys, out values);
        }

        public int GetAllSectionNames(out string[] sections)
        {
            return ConfigFile.GetAllSectionNames(out sections);
        }

        public void AppendNewSetting()
        {
            // Append an empty line to the end of file.
            ConfigFile.AppendNewLine("");

            // Append a line "====" to the end of file.
            string separateLine = string.Format(";{0}", new string('=', 50));
            // The leading ";" makes the separator an INI comment line, so it isn't read as a key.
            ConfigFile.AppendNewLine(separateLine);
        }
    }
}
