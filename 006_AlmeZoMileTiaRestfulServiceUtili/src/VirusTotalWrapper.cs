/*
 * Maps a VirusTotal file-report JSON object into typed properties. VirusTotalWrapper holds only
 * the response code; VirusTotalFileWrapper adds the report fields and a dictionary of per-engine
 * ScanResult entries keyed by engine name. A report can be filled from a JSON string or a JObject,
 * either through a constructor or by calling parse on an instance made with the empty constructor.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    /// <summary>
    /// Base for VirusTotal result wrappers; ResponseCode is filled from the response_code field by
    /// VirusTotalFileWrapper.parse.
    /// </summary>
    public class VirusTotalWrapper
    {
        private int responseCode;

        public VirusTotalWrapper()
        {
        }

        public int ResponseCode
        {
            get { return responseCode; }
            set { responseCode = value; }
        }
    }

    public class VirusTotalFileWrapper : VirusTotalWrapper
    {
        private String scanID;

        private String sha1;

        private String resource;
        
        private DateTime? scanDate;

        private String permalink;

        private String verboseMsg;

        private int total;

        private int positives;

        private String sha256;

        private String md5;

        /// <summary>
        /// Keyed by the property names of the "scans" object; filled only by parseScans and never
        /// cleared.
        /// </summary>
        Dictionary<string, ScanResult> scans = new Dictionary<string, ScanResult>();

        public VirusTotalFileWrapper()
        {

        }

        /// <summary>
        /// Deserializes the string to a JObject and delegates to the JObject constructor, so both
        /// non-empty constructors parse at once.
        /// </summary>
        public VirusTotalFileWrapper(String json) : this(JsonConvert.DeserializeObject<JObject>(json))
        {
        }

        public VirusTotalFileWrapper(JObject json)
        {
            parse(json);
        }

        /// <summary>
        /// Fields are assigned in order, so an exception stops the rest: a missing or null
        /// response_code makes the int cast throw after scans, ScanID, SHA1 and Resource are
        /// already set. Missing string keys become null through the explicit string casts. The date
        /// and integer fields go through the JObjetTransformer helpers.
        /// </summary>
        public void parse(JObject json)
        {
            parseScans((JObject)json["scans"]);
            ScanID = (string)json["scan_id"];
            SHA1 = (string)json["sha1"];
            Resource = (string)json["resource"];
            ResponseCode = (int)json["response_code"];
            ScanDate = JObjetTransformer.parseDate(json, "scan_date");
            Permalink = (string)json["permalink"];
            VerboseMsg = (string)json["verbose_msg"];
            Total = JObjetTransformer.parseInt(json, "total");
            Positives = JObjetTransformer.parseInt(json, "positives");
            SHA256 = (string)json["sha256"];
            MD5 = (string)json["md5"];
        }

        public void parse(String json)
        {
            JObject jsonObj = JsonConvert.DeserializeObject<JObject>(json);
            parse(jsonObj);
        }

        /// <summary>
        /// A null or absent "scans" leaves the dictionary untouched. Dictionary.Add throws on an
        /// existing key, so parsing a second report into the same instance fails at the first
        /// engine name already present.
        /// </summary>
        private void parseScans(JObject json)
        {
            if (json != null)
            {
                foreach (KeyValuePair<string, JToken> pair in json)
                {
                    String key = pair.Key;
                    JToken value = pair.Value;
                    ScanResult scanProperty = new ScanResult(value);
                    scans.Add(key, scanProperty);
                }
            }
        }

        public Dictionary<string, ScanResult> Scans
        {
            get { return scans; }
        }

        public String ScanID
        {
            get { return scanID; }
            set { scanID = value; }
        }

        public String SHA1
        {
            get { return sha1; }
            set { sha1 = value; }
        }

        public String Resource
        {
            get { return resource; }
            set { resource = value; }
        }

        public DateTime? ScanDate
        {
            get { return scanDate; }
            set { scanDate = value; }
        }

        public String Permalink
        {
            get { return permalink; }
            set { permalink = value; }
        }

        public String VerboseMsg
        {
            get { return verboseMsg; }
            set { verboseMsg = value; }
        }

        public int Total
        {
            get { return total; }
            set { total = value; }
        }

        public int Positives
        {
            get { return positives; }
            set { positives = value; }
        }

        public String SHA256
        {
            get { return sha256; }
            set { sha256 = value; }
        }

        public String MD5
        {
            get { return md5; }
            set { md5 = value; }
        }

        /// <summary>
        /// One engine's verdict; each of the four fields is read with Value&lt;String&gt;, which
        /// gives null when the key is absent.
        /// </summary>
        public class ScanResult
        {
            private String detected;

            private String version;

            private String result;

            private String update;

            public ScanResult(JToken json)
            {
                Detected = json.Value<String>("detected");
                Version = json.Value<String>("version");
                Result = json.Value<String>("result");
                Update = json.Value<String>("update");
            }

            public String Detected
            {
                get { return detected; }
                set { detected = value; }
            }

            public String Version
            {
                get { return version; }
                set { version = value; }
            }

            public String Result
            {
                get { return result; }
                set { result = value; }
            }

            public String Update
            {
                get { return update; }
                set { update = value; }
            }
        }
    }
}
