/*
 * Copies the parsed_whois section of a JSON domain whois reply into plain properties and nested
 * wrappers. parse reads the domain and the three dates as raw strings and appends statuses and
 * name servers to lists. It passes the registrar, contacts and other_properties objects to
 * RegistrarWrapper, ContactWrapper and OtherPropertyWrapper. The lists and nested wrappers are
 * created with the object, and each nested parse does nothing on null. A reply lacking response or
 * parsed_whois leaves every property at its initial value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class WhoisURLWrapper
    {
        private String domain;
        private String createDate;
        private String updateDate;
        private String expireDate;
        /// <summary>
        /// Lists are filled by parse with Add and never cleared, so parsing twice into one instance
        /// appends the second reply's entries after the first.
        /// </summary>
        private List<string> statuses = new List<string>();
        private List<string> nameServer = new List<string>();
        /// <summary>
        /// Created with the object so parse can call registrar.parse without a null check.
        /// </summary>
        private RegistrarWrapper registrar = new RegistrarWrapper();
        private ContactWrapper contact = new ContactWrapper();
        private OtherPropertyWrapper otherProperty = new OtherPropertyWrapper();

        public WhoisURLWrapper()
        {

        }

        /// <summary>
        /// Dates stay as the strings the reply holds; none is parsed into a DateTime here.
        /// </summary>
        public void parse(String jsonStr)
        {
            JObject jsonObj = JsonConvert.DeserializeObject<JObject>(jsonStr);
            // A missing key gives null and is skipped; a present value that is not an object makes
            // the (JObject) cast throw InvalidCastException.
            JObject response = (JObject)jsonObj["response"];
            if (response != null)
            {
                JObject whois = (JObject)response["parsed_whois"];
                if (whois != null)
                {
                    Domain = (String)whois["domain"];
                    CreateDate = (String)whois["created_date"];
                    UpdateDate = (String)whois["updated_date"];
                    ExpireDate = (String)whois["expired_date"];

                    // A missing key gives null and is skipped; a value that is present but not an
                    // array makes the (JArray) cast throw InvalidCastException.
                    JArray statusArray = (JArray)whois["statuses"];
                    if(statusArray != null) 
                    {
                        foreach (JToken o in statusArray)
                        {
                            // Each element is converted with the explicit string cast; a JSON null
                            // element adds a null entry.
                            String status = (String)o;
                            statuses.Add(status);
                        }
                    }

                    JArray nameServerArray = (JArray)whois["name_servers"];
                    if (nameServerArray != null)
                    {
                        foreach (JToken o in nameServerArray)
                        {
                            String server = (String)o;
                            nameServer.Add(server);
                        }
                    }

                    // Registrar, contacts and other_properties follow one rule: a missing key
                    // gives null, which the nested parse ignores, so the pre-built wrapper stays
                    // empty.
                    JObject registrarJson = (JObject)whois["registrar"];
                    registrar.parse(registrarJson);

                    JObject contactJson = (JObject)whois["contacts"];
                    contact.parse(contactJson);

                    JObject otherPropertyJson = (JObject)whois["other_properties"];
                    otherProperty.parse(otherPropertyJson);
                }
            }
        }

        public String Domain
        {
            get { return domain; }
            set { domain = value; }
        }

        public String CreateDate
        {
            get { return createDate; }
            set { createDate = value; }
        }

        public String UpdateDate
        {
            get { return updateDate; }
            set { updateDate = value; }
        }

        public String ExpireDate
        {
            get { return expireDate; }
            set { expireDate = value; }
        }

        /// <summary>
        /// Both list properties have setters; parse appends to whichever list is assigned when it
        /// runs.
        /// </summary>
        public List<string> Statuses
        {
            get { return statuses; }
            set { statuses = value; }
        }

        public List<string> NameServer
        {
            get { return nameServer; }
            set { nameServer = value; }
        }

        /// <summary>
        /// Setters replace the nested wrapper; parse fills whichever instance is assigned when it
        /// runs.
        /// </summary>
        public RegistrarWrapper Registrar
        {
            get { return registrar; }
            set { registrar = value; }
        }

        public ContactWrapper Contact
        {
            get { return contact; }
            set { contact = value; }
        }

        public OtherPropertyWrapper OtherProperty
        {
            get { return otherProperty; }
            set { otherProperty = value; }
        }

        /// <summary>
        /// Registrar block of parsed_whois; Phone and Mail come from the abuse_contact_phone and
        /// abuse_contact_email keys.
        /// </summary>
        public class RegistrarWrapper
        {
            private string name;
            private string phone;
            private string mail;
            private string ianaID;
            private string url;
            private string whoisServer;

            /// <summary>
            /// Null input leaves all properties unchanged; otherwise a missing key sets its
            /// property to null.
            /// </summary>
            public void parse(JObject json)
            {
                if (json != null)
                {
                    Name = (string)json["name"];
                    Phone = (string)json["abuse_contact_phone"];
                    Mail = (string)json["abuse_contact_email"];
                    IANAID = (string)json["iana_id"];
                    URL = (string)json["url"];
                    WhoisServer = (string)json["whois_server"];
                }
            }

            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            public string Phone
            {
                get { return phone; }
                set { phone = value; }
            }

            public string Mail
            {
                get { return mail; }
                set { mail = value; }
            }

            public string IANAID
            {
                get { return ianaID; }
                set { ianaID = value; }
            }

            public string URL
            {
                get { return url; }
                set { url = value; }
            }

            public string WhoisServer
            {
                get { return whoisServer; }
                set { whoisServer = value; }
            }
        }

        /// <summary>
        /// Groups the four contact roles; each ContactDetail is created up front, so a role absent
        /// from the reply is an empty object rather than null.
        /// </summary>
        public class ContactWrapper
        {
            private ContactDetail registrant = new ContactDetail();
            private ContactDetail admin = new ContactDetail();
            private ContactDetail tech = new ContactDetail();
            private ContactDetail billing = new ContactDetail();

            /// <summary>
            /// Each role key is looked up on its own and handed to ContactDetail.parse, which
            /// ignores null, so any mix of present and missing roles is accepted.
            /// </summary>
            public void parse(JObject json)
            {
                if (json != null)
                {
                    JObject registrant = (JObject)json["registrant"];
                    JObject admin = (JObject)json["admin"];
                    JObject tech = (JObject)json["tech"];
                    JObject billing = (JObject)json["billing"];

                    this.registrant.parse(registrant);
                    this.admin.parse(admin);
                    this.tech.parse(tech);
                    this.billing.parse(billing);
                }
            }

            public ContactDetail Registrant
            {
                get { return registrant; }
                set { registrant = value; }
            }

            public ContactDetail Admin
            {
                get { return admin; }
                set { admin = value; }
            }

            public ContactDetail Tech
            {
                get { return tech; }
                set { tech = value; }
            }

            public ContactDetail Billing
            {
                get { return billing; }
                set { billing = value; }
            }
        }

        /// <summary>
        /// Postal-style contact record; the reply's org key maps to Organization and email to Mail.
        /// </summary>
        public class ContactDetail
        {
            private string name;
            private string organization;
            /// <summary>
            /// Street lines from the street array, in reply order; parse appends to this list and
            /// never resets it.
            /// </summary>
            private List<string> street = new List<string>();
            private string city;
            private string state;
            private string postal;
            private string country;
            private string phone;
            private string fax;
            private string mail;

            /// <summary>
            /// Assignments run in order, so a street element that is not a string value makes the
            /// cast throw after Name and Organization are set and before City and the rest.
            /// </summary>
            public void parse(JObject json)
            {
                if (json != null)
                {
                    Name = (string)json["name"];
                    Organization = (string)json["org"];
                    JArray streetArray = (JArray)json["street"];
                    if (streetArray != null) 
                    {
                        foreach (JToken o in streetArray)
                        {
                            String streetInfo = (String)o;
                            street.Add(streetInfo);
                        }
                    }
                    City = (string)json["city"];
                    State = (string)json["state"];
                    Postal = (string)json["postal"];
                    Country = (string)json["country"];
                    Phone = (string)json["phone"];
                    Fax = (string)json["fax"];
                    Mail = (string)json["email"];
                }
            }

            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            public string Organization
            {
                get { return organization; }
                set { organization = value; }
            }

            /// <summary>
            /// Has no setter, but it returns the stored list, so callers can still modify it.
            /// </summary>
            public List<string> Street
            {
                get { return street; }
            }

            public string City
            {
                get { return city; }
                set { city = value; }
            }

            public string State
            {
                get { return state; }
                set { state = value; }
            }

            public string Postal
            {
                get { return postal; }
                set { postal = value; }
            }

            public string Country
            {
                get { return country; }
                set { country = value; }
            }

            public string Phone
            {
                get { return phone; }
                set { phone = value; }
            }

            public string Fax
            {
                get { return fax; }
                set { fax = value; }
            }

            public string Mail
            {
                get { return mail; }
                set { mail = value; }
            }
        }

        /// <summary>
        /// Holds the dnssec and registry_id entries of other_properties as strings.
        /// </summary>
        public class OtherPropertyWrapper
        {
            private string dnssec;
            private string registryID;

            /// <summary>
            /// Null input leaves both properties as they were.
            /// </summary>
            public void parse(JObject json)
            {
                if (json != null)
                {
                    DNSSEC = (string)json["dnssec"];
                    RegistryID = (string)json["registry_id"];
                }
            }

            public string DNSSEC
            {
                get { return dnssec; }
                set { dnssec = value; }
            }

            public string RegistryID
            {
                get { return registryID; }
                set { registryID = value; }
            }
        }
    }
}
