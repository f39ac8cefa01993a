/*
 * Builds one log line from a header of device and event fields followed by key=value extensions.
 * TIMLogPrefixs keeps ten header values in a list at fixed positions and fills the device fields
 * from configuration when constructed. It renders either a pipe-separated CEF header or a short
 * timestamp-and-event line, depending on a global flag. Header values pass through PrefixEscaper,
 * which backslash-escapes pipes and backslashes; extension keys and values pass through
 * ExtnsionEscaper, which escapes equals signs and backslashes. TIMLogFormat.GetFormatted appends
 * each extension pair to the rendered header in collection order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;

namespace LogForwarder.Network
{
    public class TIMLogFormat : ILogFormat
    {
        public class TIMLogPrefixs
        {
            /// <summary>
            /// Header values by position: 0 timestamp, 1 host, 2 version, 3 to 5 device vendor,
            /// product and version, 6 event ID, 7 name, 8 severity, 9 facility; each property reads
            /// and writes its own slot.
            /// </summary>
            List<string> _values;

            /// <summary>
            /// Seeds _values, so any field never assigned renders as its own field name; for
            /// example, an unset Host appears as "Host" in the output.
            /// </summary>
            string[] _fields = {
                "Pfx_TimeStamp",
                "Host",
                "Version",
                "Device Vendor",
                "Device Product",
                "Device Version",
                "Event ID",
                "Name",
                "Severity",
                "Facility"
            };

            /// <summary>
            /// Nine placeholders; Facility is never written. The trailing "|" is where the
            /// extensions follow, e.g. "ts host CEF:0|AlmeZo|Control Manager|ver|id|name|sev|k=v
            /// ".
            /// </summary>
            string _CEFformat = "{0} {1} CEF:{2}|{3}|{4}|{5}|{6}|{7}|{8}|";
            /// <summary>
            /// Layout used when CEF output is off: the timestamp, a fixed marker and the event ID,
            /// with a trailing space before the extensions.
            /// </summary>
            string _CMformat = "{0} CALLEDOR:{1} ";

            /// <summary>
            /// Constructor
            /// </summary>
            public TIMLogPrefixs() {
                // Copies the field names so the list has exactly ten slots before the index-based
                // setters below run.
                _values = new List<string>(_fields);

                // assign device info
                Version = "0";
                Device_Vendor = "AlmeZo";
                Device_Product = "Control Manager";
                Device_Version = LogForwarder.Config.CMConfiguration.GetCMVersion();
                string checkBuildNumber = LogForwarder.Config.CMConfiguration.GetCMServicePackVersion();
                int servicePack;
                // The service pack is appended only when it parses as a positive integer: version
                // "6.0" with "3" becomes "6.0SP3", while "0", empty or non-numeric input leaves
                // the version unchanged. The raw string is appended, so "03" gives "SP03".
                if(int.TryParse(checkBuildNumber, out servicePack) && servicePack > 0)
                {
                    Device_Version = Device_Version+"SP" + checkBuildNumber;
                }
               
            }
            /// <summary>
            /// Timestamp
            /// </summary>
            public string TimeStamp
            {
                get { return _values[0]; }
                set {
                    DateTime dateTime;
                    // Input is parsed with the current culture and written back in the invariant
                    // culture as a month abbreviation, two-digit day, year and 24-hour time. Null
                    // or unparseable input falls back to the current local time instead of
                    // failing.
                    if(DateTime.TryParse(value, out dateTime))
                    {
                        _values[0] =  dateTime.ToString("MMM dd yyyy HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    }else {
                        _values[0] = DateTime.Now.ToString("MMM dd yyyy HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    }
                }
            }

            /// <summary>
            /// [fixed]Log generator host
            /// </summary>
            public string Host
            {
                get { return _values[1]; }
                set { _values[1] = value; }
            }

            /// <summary>
            /// [fixed]Log format version
            /// </summary>
            public string Version 
            {
                get { return _values[2]; }
                set { _values[2] = value; }
            }

            /// <summary>
            /// [fixed]Log Generator Company name
            /// </summary>
            public string Device_Vendor
            {
                get { return _values[3]; }
                set { _values[3] = value; }
            }

            /// <summary>
            /// [fixed]Log Generator PRODUCT name
            /// </summary>
            public string Device_Product
            {
                get { return _values[4]; }
                set { _values[4] = value; }
            }

            /// <summary>
            /// [fixed]Log Generator PRODUCT version
            /// </summary>
            public string Device_Version
            {
                get { return _values[5]; }
                set { _values[5] = value; }
            }

            /// <summary>
            /// [fixed]LOGEVENTID short
            /// </summary>
            public string Event_ID
            {
                get { return _values[6]; }
                set { _values[6] = value; }
            }

            /// <summary>
            /// [fixed]LOGEVENTID in text
            /// </summary>
            public string Name
            {
                get { return _values[7]; }
                set { _values[7] = value; }
            }

            /// <summary>
            /// [fixed] LOG SEVERITY
            /// </summary>
            public string Severity
            {
                get { return _values[8]; }
                set { _values[8] = value; }
            }

            /// <summary>
            /// [fixed] LOG FACILITY
            /// </summary>
            public string Facility
            {
                get { return _values[9]; }
                set { _values[9] = value; }
            }

            /// <summary>
            /// get formatted data
            /// </summary>
            /// <returns></returns>
            public string GetFormatted() {
                string result = string.Empty;
                // A global flag chooses the layout; the short layout uses only TimeStamp and
                // Event_ID and drops every other header field.
                if (Form1.IsCEFFormatSupportted)
                {
                    result = string.Format(_CEFformat, 
                        PrefixEscaper.Escape(TimeStamp), 
                        PrefixEscaper.Escape(Host), 
                        PrefixEscaper.Escape(Version), 
                        PrefixEscaper.Escape(Device_Vendor),
                        PrefixEscaper.Escape(Device_Product),
                        PrefixEscaper.Escape(Device_Version),
                        PrefixEscaper.Escape(Event_ID),
                        PrefixEscaper.Escape(Name),
                        PrefixEscaper.Escape(Severity));
                }
                else
                {
                    result = string.Format(_CMformat, PrefixEscaper.Escape(TimeStamp), PrefixEscaper.Escape(Event_ID));
                }
                return result;
            }

            /// <summary>
            /// Prefix Escaper
            /// </summary>
            public static class PrefixEscaper
            {
                /// <summary>
                /// tokens holds the literal matched texts, reg_tokens their regex-escaped forms,
                /// and escapes the replacements; the three lists must stay aligned by index.
                /// </summary>
                private static List<string> tokens = new List<string>(new string[] { "|", "\\" });
                private static List<string> reg_tokens = new List<string>(new string[] { "\\|", "\\\\" });
                private static List<string> escapes = new List<string>(new string[] { "\\|", "\\\\" });
                /// <summary>
                /// The pattern joins the escaped tokens as alternatives, so it matches a single
                /// pipe or a single backslash.
                /// </summary>
                private static System.Text.RegularExpressions.Regex escapeRegex = new System.Text.RegularExpressions.Regex(String.Join("|", reg_tokens.ToArray()));


                public static string Escape(string s)
                {
                    // Each match is replaced on its own, so "a|b\c" becomes "a\|b\\c"; passing
                    // null makes Regex.Replace throw.
                    return escapeRegex.Replace(s, new System.Text.RegularExpressions.MatchEvaluator(EscapeMatchEval));
                }

                private static string EscapeMatchEval(System.Text.RegularExpressions.Match m)
                {
                    // Looks up the matched text among the literal tokens; with the current pattern
                    // every match is found, so the pass-through branch matters only if the lists
                    // drift apart.
                    int idx = tokens.FindIndex(item => item == m.Value);
                    if (idx != -1)
                        return escapes[idx];
                    else
                        return m.Value;
                }
            }
        }
        /// <summary>
        /// Escapes extension keys and values: equals signs and backslashes are escaped, but pipes
        /// are left unchanged.
        /// </summary>
        public static class ExtnsionEscaper
        {
            static List<string> tokens = new List<string>(new string[] { "=", "\\"});
            static List<string> reg_tokens = new List<string>(new string[] { "=", "\\\\" });
            static List<string> escapes = new List<string>(new string[] { "\\=", "\\\\" });
            static System.Text.RegularExpressions.Regex escapeRegex = new System.Text.RegularExpressions.Regex(String.Join("|", reg_tokens.ToArray()));

            /// <summary>
            /// Extension Escaping
            /// </summary>
            /// <param name="s"></param>
            /// <returns></returns>
            public static string Escape(string s)
            {
                // For example, "path=C:\x" becomes "path\=C:\\x".
                return escapeRegex.Replace(s, new System.Text.RegularExpressions.MatchEvaluator(EscapeMatchEval));
            }

            private static string EscapeMatchEval(System.Text.RegularExpressions.Match m)
            {
                int idx = tokens.FindIndex(item => item == m.Value);
                if (idx != -1)
                    return escapes[idx];
                else
                    return m.Value;
            }

        }

        /// <summary>
        /// Each instance builds its own header, and the TIMLogPrefixs constructor reads the version
        /// from configuration.
        /// </summary>
        TIMLogPrefixs _prefixs = new TIMLogPrefixs();
        NameValueCollection _extensions = new NameValueCollection();

        /// <summary>
        /// Prefixs
        /// </summary>
        public TIMLogPrefixs Prefixs
        {
            get {
                return _prefixs; 
            }
            set { 
                _prefixs = value; 
            }
        }
        /// <summary>
        /// key = value pair of extensions
        /// </summary>
        public System.Collections.Specialized.NameValueCollection Extensions
        {
            get
            {
                return _extensions;
            }
            set
            {
                _extensions = value;
            }
        }

        /// <summary>
        /// Get Formatted string
        /// |CEF:Version|Device Vendor|Device Product|Device Version|Event ID|
        ///  Name |Severity|Extension|
        /// </summary>
        /// <returns></returns>
        public string GetFormatted()
        {
            // The header is rendered first and ends in "|" or a space, so the extensions follow it
            // directly.
            string pfx = Prefixs.GetFormatted();

            string exts = "";
            // Pairs are written in collection order as "key=value " with a trailing space each. A
            // key added several times yields its values joined by commas, and a null value reaches
            // Escape and throws.
            for (int i = 0; i < _extensions.Count; i++) {
                exts += string.Format("{0}={1} "
                    , TIMLogFormat.ExtnsionEscaper.Escape(_extensions.GetKey(i))
                    , TIMLogFormat.ExtnsionEscaper.Escape(_extensions.Get(i)));
            }
            // With no extensions, only the header is returned; in CEF mode it ends in the trailing
            // "|".
            return pfx + exts;
           
        }
    }
}
