/*
 * Turns a JSON report into a typed object. parse deserializes the text into a JObject and copies
 * the scalar values asn, country, response_code, as_owner and verbose_msg into properties. It also
 * builds one DetectedSample or Resolution for each element of the detected_communicating_samples
 * and resolutions arrays. Each nested class reads its own JObject in its constructor, and
 * DetectedSample hands its date to JObjetTransformer.parseDate. The object is made either from the
 * JSON string directly or empty with parse called later. The lists start empty, so parse can
 * append to them at once.
 */
namespace AlmeZo.MileTia.RestfulServiceUtility
{
    using System;
    using System.Collections.Generic;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using log4net;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class VirusTotalIPWrapper : VirusTotalWrapper
    {
        private string asn;
        private string country;
        /// <summary>
        /// The list exists before parse runs, so parse can Add without a null check. parse never
        /// clears it, so a second call on the same instance appends the second report's samples
        /// after the first.
        /// </summary>
        private List<DetectedSample> detectedSamples = new List<DetectedSample>();
        private string asOwner;
        private List<Resolution> resolutions = new List<Resolution>();
        private string verboseMsg;

        public VirusTotalIPWrapper()
        {
        }

        public VirusTotalIPWrapper(string json)
        {
            // Parsing happens inside the constructor, so a failure while reading the JSON comes
            // out of the new expression itself.
            this.parse(json);
        }

        public void parse(string json)
        {
            // DeserializeObject<JObject> expects the top-level JSON value to be an object.
            JObject obj2 = JsonConvert.DeserializeObject<JObject>(json);
            this.Asn = (string) obj2["asn"];
            this.Country = (string) obj2["country"];
            // Cast directly rather than through JObjetTransformer.parseInt, so there is no default
            // of 0 when response_code is absent. ResponseCode belongs to VirusTotalWrapper.
            this.ResponseCode = (int) obj2["response_code"];
            JArray array = (JArray) obj2["detected_communicating_samples"];
            // A missing array leaves the list unchanged. Each element must be a JSON object for
            // the foreach cast to JObject to succeed.
            if (array != null)
            {
                foreach (JObject obj3 in array)
                {
                    DetectedSample item = new DetectedSample(obj3);
                    this.DetectedSamples.Add(item);
                }
            }
            this.asOwner = (string) obj2["as_owner"];
            JArray array2 = (JArray) obj2["resolutions"];
            if (array2 != null)
            {
                foreach (JObject obj4 in array2)
                {
                    Resolution resolution = new Resolution(obj4);
                    // As with DetectedSamples, resolutions build up across repeated parse calls.
                    this.Resolutions.Add(resolution);
                }
            }
            this.verboseMsg = (string) obj2["verbose_msg"];
        }

        public string Asn
        {
            get
            {
                return this.asn;
            }
            set
            {
                this.asn = value;
            }
        }

        public string Country
        {
            get
            {
                return this.country;
            }
            set
            {
                this.country = value;
            }
        }

        public List<DetectedSample> DetectedSamples
        {
            get
            {
                return this.detectedSamples;
            }
            set
            {
                this.detectedSamples = value;
            }
        }

        public string AsOwner
        {
            get
            {
                return this.asOwner;
            }
            set
            {
                this.asOwner = value;
            }
        }

        public List<Resolution> Resolutions
        {
            get
            {
                return this.resolutions;
            }
            set
            {
                this.resolutions = value;
            }
        }

        public string VerboseMsg
        {
            get
            {
                return this.verboseMsg;
            }
            set
            {
                this.verboseMsg = value;
            }
        }

        /// <summary>
        /// One element of detected_communicating_samples, holding its date, positives and total
        /// counts and sha256 string.
        /// </summary>
        public class DetectedSample
        {
            private DateTime? date;
            private int positives;
            private int total;
            private string sha256;

            public DetectedSample(JObject json)
            {
                // A missing date becomes null instead of failing, while positives and total are
                // cast with no such fallback.
                this.Date = JObjetTransformer.parseDate(json, "date");
                this.Positive = (int) json["positives"];
                this.Total = (int) json["total"];
                this.SHA256 = (string) json["sha256"];
            }

            public DateTime? Date
            {
                get
                {
                    return this.date;
                }
                set
                {
                    this.date = value;
                }
            }

            public int Positive
            {
                get
                {
                    return this.positives;
                }
                set
                {
                    this.positives = value;
                }
            }

            public int Total
            {
                get
                {
                    return this.total;
                }
                set
                {
                    this.total = value;
                }
            }

            public string SHA256
            {
                get
                {
                    return this.sha256;
                }
                set
                {
                    this.sha256 = value;
                }
            }
        }

        /// <summary>
        /// One element of resolutions: a hostname and its last_resolved value, kept as the raw
        /// string rather than parsed the way DetectedSample.Date is.
        /// </summary>
        public class Resolution
        {
            private string lastResolved;
            private string hostname;

            public Resolution(JObject json)
            {
                this.LastResolved = (string) json["last_resolved"];
                this.Hostname = (string) json["hostname"];
            }

            public string LastResolved
            {
                get
                {
                    return this.lastResolved;
                }
                set
                {
                    this.lastResolved = value;
                }
            }

            public string Hostname
            {
                get
                {
                    return this.hostname;
                }
                set
                {
                    this.hostname = value;
                }
            }
        }
    }
}
