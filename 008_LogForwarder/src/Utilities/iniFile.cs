/*
 * Reads and writes Windows INI files through the kernel32 private-profile functions, all bound to
 * the path given to the constructor. Single values go through fixed 255-character buffers. Whole
 * sections and section-name lists come back as null-separated byte buffers, which are decoded with
 * the system ANSI code page and split on '\0'. AppendNewLine bypasses the API and appends raw text
 * to the file.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Collections;

namespace LogForwarder.Utilities
{
    class IniFile
    {
        private string strIniPath;
        //Constructor
        public IniFile(string strPath)
        {
            strIniPath = strPath;
        }

        ~IniFile()
        {
        }
        public string FileName { get { return strIniPath; } }

        public bool CheckFileExist()
        {
            return Utilities.CheckFileExist(strIniPath);
        }

        /// <summary>
        /// Without a CharSet these imports use the ANSI entry points, which is why the byte buffers
        /// below are decoded with Encoding.Default.
        /// </summary>
        [DllImport("kernel32")]
        private static extern bool WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileSectionNames(byte[] lpszReturnBuffer, int nSize, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileSection(string lpAppName, byte[] lpReturnedString, int nSize, string filePath);
        
        public bool IniWriteValue(string Section, string Key, string Value)
        {
            return WritePrivateProfileString(Section, Key, Value, strIniPath);
        }

        public string IniReadValue(string Section, string Key)
        {
            // Values longer than the buffer are cut to fit, and a missing key or section yields
            // the empty default string.
            StringBuilder temp = new StringBuilder(255);
            int i = GetPrivateProfileString(Section, Key, "", temp, 255, strIniPath);
            return temp.ToString();
        }

        public int GetAllSectionNames(out string[] sections)
        {
            // The API returns names such as "A\0B\0\0" followed by zero padding, and counting
            // stops at the first empty piece, so "A" and "B" give 2. Names past 1024 bytes are cut
            // off.
            byte[] buffer = new byte[1024];
            GetPrivateProfileSectionNames(buffer, buffer.Length, strIniPath);
            string allSections = System.Text.Encoding.Default.GetString(buffer);
            string[] sctns = allSections.Split(new char[] { '\0' });
            int max = 0;
            foreach (string s in sctns)
            {
                if (s == "")
                    break;
                max++;
            }
            sections = new string[max];
            Array.Copy(sctns, sections, max);
            return max;
        }

        public int GetAllKeyValues(string section, out string[] keys, out string[] values)
        {
            // Entries arrive as "key=value\0" strings; the blank pieces left by the zero padding
            // are dropped before splitting.
            byte[] buffer = new byte[0xFFFF];
            GetPrivateProfileSection(section, buffer, buffer.Length, strIniPath); 
 
            string allSectionBuffer = System.Text.Encoding.Default.GetString(buffer);
            string[] section_key_values = allSectionBuffer.Split(new char[] { '\0' });
            ArrayList tmpList = new ArrayList();
            foreach (string s in section_key_values)
            {
                if (s != string.Empty)
                    tmpList.Add(s);
            }
            keys = new string[tmpList.Count];
            values = new string[tmpList.Count]; 
            for (int i = 0; i < tmpList.Count; i++)
            {
                // "Port = 514" becomes key "Port" and value "514", and a line with no '=' gives an
                // empty value. A value that itself contains '=' splits into more than two parts,
                // matches no branch, and leaves both slots null.
                string[] thisKeyOrValue = tmpList[i].ToString().Split(new char[] { '=' });
                if (thisKeyOrValue.Length == 2)
                {
                    keys[i] = thisKeyOrValue[0].Trim();
                    values[i] = thisKeyOrValue[1].Trim();
                }
                else if (thisKeyOrValue.Length == 1)
                {
                    keys[i] = thisKeyOrValue[0].Trim();
                    values[i] = "";
                }
                else if (thisKeyOrValue.Length == 0)
                {
                    keys[i] = "";
                    values[i] = "";
                }
            } 
            return tmpList.Count; 
        }
        public void AppendNewLine(string newLine)
        {
            // Nothing is written when the file does not exist.
            if (CheckFileExist())
            {
                using (StreamWriter sw = File.AppendText(strIniPath)) 
                {
                    sw.WriteLine(newLine);
                }
            }
        }
    }
}
