using System.Runtime.InteropServices; 
using System.Text; 


namespace INI 
{
    /// <summary>
    /// Create a New INI file to store or load data 
    /// </summary>
    public class IniFileName 
    {
        public string path;
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string Section, string Key, string Value, StringBuilder Result, 
           int Size, string FileName); 
       
        /// <summary>
        /// Passing 0 as the key, marshalled as NULL, makes the API return every key name in the
        /// section as null-separated strings.
        /// </summary>
        [DllImport("kernel32")] 
        private static extern int GetPrivateProfileString(string Section, int Key, string Value, [MarshalAs 
           (UnmanagedType.LPArray)] byte[] Result, int Size, string FileName); 
       
        /// <summary>
        /// Passing 0 as the section makes the API return every section name in the file.
        /// </summary>
        [DllImport("kernel32")] 
        private static extern int GetPrivateProfileString(int Section, string Key, string Value, [MarshalAs 
           (UnmanagedType.LPArray)] byte[] Result, int Size, string FileName); 
       

        /// <summary> 
        /// INIFile Constructor. 
        /// </summary> 
        /// <PARAM name="INIPath"></PARAM> 
        public IniFileName(string INIPath) 
        { 
          path = INIPath; 
        } 

        /// <summary> 
        /// List All the Sections of a INI File 
        /// </summary> 
        /// <returns>Section String Array</returns>
        public string[] GetSectionNames() 
        { 
           // first pass: How much Space to Reserve for Sections 
           int MAX_BUFFER = 500; 
           for (;;) 
           { 
              byte[] Buffer = new byte[MAX_BUFFER]; 
              long bytesReturned = GetPrivateProfileString(0, "", "", Buffer, MAX_BUFFER, path); 
              // When the buffer is too small the API returns size minus 2. Any return below that
              // means the list fit; otherwise the buffer doubles, 500, 1000, 2000, and so on.
              if (bytesReturned < (MAX_BUFFER - 2)) 
              { 
                 // One byte is dropped to remove the final terminator, so the split does not end
                 // with an empty entry. An empty result gives a single empty string.
                 string Sections = System.Text.Encoding.ASCII.GetString(Buffer, 0, 
                   (int) bytesReturned - ((bytesReturned > 0) ? 1 : 0)); 
                 return Sections.Split(char.Parse("\0")); 
              } 
                  
           // Need More Space 
           MAX_BUFFER *= 2; 
           } 
        }

        /// <summary> 
        /// List all of the Entry names (key names) of a given section 
        /// </summary> 
        /// <PARAM name="section"></PARAM> 
        public string[] GetEntryNames(string section) 
        { 
           // first pass: How much Space to Reserve for Sections 

           int short_MAX_BUFFER = 500; 
           for (;;) 
           { 
              byte[] short_Buffer = new byte[short_MAX_BUFFER]; 
              long bytesReturned = GetPrivateProfileString(section, 0, "", short_Buffer, short_MAX_BUFFER, path); 
              if (bytesReturned < (short_MAX_BUFFER - 2)) 
              { 
                 // This uses the same fit test and terminator trim as GetSectionNames. ASCII
                 // decoding turns non-ASCII bytes into "?".
                 string Entries = System.Text.Encoding.ASCII.GetString(short_Buffer, 0, 
                    (int) bytesReturned - ((bytesReturned > 0) ? 1 : 0)); 
                 return Entries.Split(char.Parse("\0")); 
              } 
                  
           // Need More Space 
           short_MAX_BUFFER *= 2; 
           } 

        }

        /// <summary>
        /// Read Key Value from the INI File
        /// </summary>
        /// <PARAM name="section"></PARAM>
        /// <PARAM name="entry"></PARAM>
        /// <returns></returns>
        public object GetEntryValue(string section, string entry)
        {
            // optimistically create a buffer 250 chars long
            int MAX_BUFFER = 250;
            for (; ; )
            {
                StringBuilder result = new StringBuilder(MAX_BUFFER);
                int charsReturned = GetPrivateProfileString(section, entry, "", result, MAX_BUFFER, path);
                // For a single value, truncation returns size minus 1. A shorter return means the
                // whole value fit; otherwise it retries at 500, then 1000 characters, and so on.
                if (charsReturned < (MAX_BUFFER - 1))
                {
                    return result.ToString();
                }  
                MAX_BUFFER *= 2;
            }

        }
    } 
}
