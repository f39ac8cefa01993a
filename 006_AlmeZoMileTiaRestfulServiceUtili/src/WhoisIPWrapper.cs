/*
 * Turns the plain-text whois record at response.whois.record of a JSON reply into a list of
 * IP-range entries. The record is cut into blocks at blank lines. Each inetnum block starts a new
 * IPInfoWrapper in IPInfo, and the irt and person blocks after it are parsed and attached to that
 * latest entry. Each nested parser splits its block into lines, splits each line into key and
 * value at a colon followed by spaces, and copies the keys it recognises. Repeated keys overwrite
 * single-valued properties and append to list-valued ones.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class WhoisIPWrapper
    {
        /// <summary>
        /// One entry per inetnum block, in record order; parse appends and never clears, so
        /// repeated parse calls accumulate.
        /// </summary>
        private List<IPInfoWrapper> ipInfo = new List<IPInfoWrapper>();

        public WhoisIPWrapper()
        {
            
        }

        /// <summary>
        /// A missing response or whois object leaves IPInfo unchanged. If whois has no record
        /// string, null reaches Regex.Split in parseRecord, which throws ArgumentNullException.
        /// </summary>
        public void parse(String jsonStr)
        {
            JObject jsonObj = JsonConvert.DeserializeObject<JObject>(jsonStr);
            JObject response = (JObject)jsonObj["response"];
            if (response != null)
            {
                JObject whois = (JObject)response["whois"];
                if (whois != null)
                {
                    String inetods = (String)whois["record"];
                    parseRecord(inetods);
                }
            }
        }

        private void parseRecord(String recordString)
        {
            // Placeholder so that irt or person blocks before the first inetnum have a target;
            // this object is never added to ipInfo, so such blocks are parsed and then dropped.
            IPInfoWrapper currentIPInfo = new IPInfoWrapper();
            // Blocks split only at two consecutive \n characters; a blank line written as \r\n\r\n
            // contains no such pair, and the text stays in one block.
            String splitPattern = @"\n\n";
            String[] objectType = Regex.Split(recordString, splitPattern);
            foreach (String record in objectType)
            {
                if (record.StartsWith("inetnum")) 
                {
                    // A fresh object per inetnum block; assigning it to currentIPInfo redirects
                    // all following irt and person blocks to it.
                    currentIPInfo = new IPInfoWrapper();
                    currentIPInfo.parse(record);
                    ipInfo.Add(currentIPInfo);
                }
                else if (record.StartsWith("irt")) 
                {
                    IRTInfoWrapper irtInfo = new IRTInfoWrapper();
                    irtInfo.parse(record);
                    // A later irt block under the same inetnum replaces the earlier one.
                    currentIPInfo.IRTInfo = irtInfo;
                }
                else if (record.StartsWith("person"))
                {
                    RegistrarInfoWrapper registrarInfo = new RegistrarInfoWrapper();
                    registrarInfo.parse(record);
                    // Person blocks accumulate, in order, on the current entry.
                    currentIPInfo.addRegistrarInfo(registrarInfo);
                }
            }
        }

        /// <summary>
        /// Returns the stored list itself, so changes made by callers change this wrapper's state.
        /// </summary>
        public List<IPInfoWrapper> IPInfo
        {
            get { return ipInfo; }
        }

        /// <summary>
        /// One inetnum block: the range line and its attributes, plus the irt and person blocks
        /// that followed it in the record.
        /// </summary>
        public class IPInfoWrapper
        {
            private String inetnum;
            private String netname;
            /// <summary>
            /// descr can repeat in a block; each occurrence is appended in line order.
            /// </summary>
            private List<String> descriptions = new List<String>();
            private String country;
            private String adminC;
            private String techC;
            private String mntBy;
            private String mntIRT;
            private String changed;
            private String status;
            private String source;
            /// <summary>
            /// Filled by WhoisIPWrapper.parseRecord from person blocks, not by parse.
            /// </summary>
            private List<RegistrarInfoWrapper> registrarInfo = new List<RegistrarInfoWrapper>();
            /// <summary>
            /// Null until an irt block follows this entry's inetnum block.
            /// </summary>
            private IRTInfoWrapper irtInfo;

            public IPInfoWrapper()
            {
                
            }

            /// <summary>
            /// Splits on \n into lines, and each line on ": +", a colon followed by one or more
            /// spaces. "netname:   EXAMPLE-NET" yields ["netname", "EXAMPLE-NET"] and sets Netname.
            /// A line without that separator, such as a bare "descr:" or a continuation line, stays
            /// whole, matches no key and is skipped, so info[1] is only read after a split gave at
            /// least two parts. A value holding ": " is cut there: "descr: a: b" keeps only "a".
            /// Single-valued keys that repeat keep the last value.
            /// </summary>
            public void parse(String record)
            {
                String splitPattern = @"\n";
                String splitPattern2 = @": +";
                // Only \n is split on, so a line ending in \r keeps that \r in its value.
                String[] recordStrings = Regex.Split(record, splitPattern);
                foreach (String recordString in recordStrings)
                {
                    String[] info = Regex.Split(recordString, splitPattern2);
                    // Keys compare case-sensitively with string.Equals, so lines such as
                    // "Inetnum:" or "INETNUM:" are ignored.
                    if ("inetnum".Equals(info[0]))
                    {
                        this.Inetnum = info[1];
                    }
                    else if ("netname".Equals(info[0]))
                    {
                        this.Netname = info[1];
                    }
                    else if ("descr".Equals(info[0]))
                    {
                        this.addDescription(info[1]);
                    }
                    else if ("country".Equals(info[0]))
                    {
                        this.Country = info[1];
                    }
                    else if ("admin-c".Equals(info[0]))
                    {
                        this.AdminC = info[1];
                    }
                    else if ("tech-c".Equals(info[0]))
                    {
                        this.TechC = info[1];
                    }
                    else if ("mnt-by".Equals(info[0]))
                    {
                        this.MNTBy = info[1];
                    }
                    else if ("mnt-irt".Equals(info[0]))
                    {
                        // Assigns the field directly; the MNTIRT property reads and writes the
                        // same field.
                        this.mntIRT = info[1];
                    }
                    else if ("changed".Equals(info[0]))
                    {
                        this.Changed = info[1];
                    }
                    else if ("status".Equals(info[0]))
                    {
                        this.Status = info[1];
                    }
                    else if ("source".Equals(info[0]))
                    {
                        this.Source = info[1];
                    }
                }
            }

            public IRTInfoWrapper IRTInfo
            {
                get { return irtInfo; }
                set { irtInfo = value; }
            }

            /// <summary>
            /// Called by WhoisIPWrapper.parseRecord for each person block that follows this entry's
            /// inetnum.
            /// </summary>
            public void addRegistrarInfo(RegistrarInfoWrapper info)
            {
                registrarInfo.Add(info);
            }

            public void addDescription(String description)
            {
                descriptions.Add(description);
            }

            /// <summary>
            /// Returns the stored list, not a copy, in descr line order.
            /// </summary>
            public List<String> Descriptions
            {
                get { return descriptions; }
            }

            public List<RegistrarInfoWrapper> RegistrarInfo
            {
                get { return registrarInfo; }
            }

            public String Inetnum
            {
                get { return inetnum; }
                set { inetnum = value; }
            }

            public String Netname
            {
                get { return netname; }
                set { netname = value; }
            }

            public String Country
            {
                get { return country; }
                set { country = value; }
            }

            public String AdminC
            {
                get { return adminC; }
                set { adminC = value; }
            }

            public String TechC
            {
                get { return techC; }
                set { techC = value; }
            }

            public String MNTBy
            {
                get { return mntBy; }
                set { mntBy = value; }
            }

            public String MNTIRT
            {
                get { return mntIRT; }
                set { mntIRT = value; }
            }

            public String Changed
            {
                get { return changed; }
                set { changed = value; }
            }

            public String Status
            {
                get { return status; }
                set { status = value; }
            }

            public String Source
            {
                get { return source; }
                set { source = value; }
            }
        }

        /// <summary>
        /// One irt block, parsed with the same line and ": +" splitting as IPInfoWrapper.
        /// </summary>
        public class IRTInfoWrapper
        {
            private String irt;
            private String address;
            private String mail;
            private String abuseMailBox;
            private String adminC;
            private String techC;
            private String auth;
            private String mntBy;
            private String changed;
            private String source;

            private List<string> remarks = new List<string>();

            public IRTInfoWrapper()
            {

            }

            /// <summary>
            /// Only remarks accumulate here; address is single-valued, unlike in
            /// RegistrarInfoWrapper, so a multi-line address keeps only its last address line.
            /// </summary>
            public void parse(String record)
            {
                String splitPattern = @"\n";
                String splitPattern2 = @": +";
                String[] recordStrings = Regex.Split(record, splitPattern);
                foreach (String recordString in recordStrings)
                {
                    String[] info = Regex.Split(recordString, splitPattern2);
                    if ("irt".Equals(info[0]))
                    {
                        this.IRT = info[1];
                    }
                    else if ("address".Equals(info[0]))
                    {
                        this.Address = info[1];
                    }
                    else if ("e-mail".Equals(info[0]))
                    {
                        this.Mail = info[1];
                    }
                    else if ("abuse-mailbox".Equals(info[0]))
                    {
                        this.AbuseMailBox = info[1];
                    }
                    else if ("admin-c".Equals(info[0]))
                    {
                        this.AdminC = info[1];
                    }
                    else if ("tech-c".Equals(info[0]))
                    {
                        this.TechC = info[1];
                    }
                    else if ("mnt-by".Equals(info[0]))
                    {
                        this.MNTBy = info[1];
                    }
                    else if ("auth".Equals(info[0]))
                    {
                        this.Auth = info[1];
                    }
                    else if ("remarks".Equals(info[0]))
                    {
                        this.addRemark(info[1]);
                    }
                    else if ("changed".Equals(info[0]))
                    {
                        this.Changed = info[1];
                    }
                    else if ("source".Equals(info[0]))
                    {
                        this.Source = info[1];
                    }
                }
            }

            public void addRemark(String remark)
            {
                remarks.Add(remark);
            }

            /// <summary>
            /// Remarks in line order; the getter returns the stored list.
            /// </summary>
            public List<String> Remarks
            {
                get { return remarks; }
            }

            public String IRT
            {
                get { return irt; }
                set { irt = value; }
            }

            public String Address
            {
                get { return address; }
                set { address = value; }
            }

            public String Mail
            {
                get { return mail; }
                set { mail = value; }
            }

            public String AbuseMailBox
            {
                get { return abuseMailBox; }
                set { abuseMailBox = value; }
            }

            public String AdminC
            {
                get { return adminC; }
                set { adminC = value; }
            }

            public String TechC
            {
                get { return techC; }
                set { techC = value; }
            }

            public String Auth
            {
                get { return auth; }
                set { auth = value; }
            }

            public String MNTBy
            {
                get { return mntBy; }
                set { mntBy = value; }
            }

            public String Changed
            {
                get { return changed; }
                set { changed = value; }
            }

            public String Source
            {
                get { return source; }
                set { source = value; }
            }
        }

        /// <summary>
        /// One person block describing a contact, attached to the inetnum entry before it.
        /// </summary>
        public class RegistrarInfoWrapper
        {
            private String person;
            /// <summary>
            /// address, phone, fax-no and remarks may repeat in a person block, so each is kept as
            /// a list in line order.
            /// </summary>
            private List<String> address = new List<string>();
            private List<String> phone = new List<string>();
            private List<String> fax = new List<string>();
            private String country;
            private String mail;
            private String nicHDL;
            private List<String> remarks = new List<string>();
            private String mntBy;
            private String changed;
            private String source;

            public RegistrarInfoWrapper()
            {

            }

            /// <summary>
            /// Same splitting as IPInfoWrapper.parse; fax-no lines go to Fax and nic-hdl to NICHDL,
            /// and the single-valued keys keep their last value when repeated.
            /// </summary>
            public void parse(String record)
            {
                String splitPattern = @"\n";
                String splitPattern2 = @": +";
                String[] recordStrings = Regex.Split(record, splitPattern);
                foreach (String recordString in recordStrings)
                {
                    String[] info = Regex.Split(recordString, splitPattern2);
                    if ("person".Equals(info[0]))
                    {
                        this.Person = info[1];
                    }
                    else if ("address".Equals(info[0]))
                    {
                        this.addAddress(info[1]);
                    }
                    else if ("country".Equals(info[0]))
                    {
                        this.Country = info[1];
                    }
                    else if ("phone".Equals(info[0]))
                    {
                        this.addPhone(info[1]);
                    }
                    else if ("fax-no".Equals(info[0]))
                    {
                        this.addFax(info[1]);
                    }
                    else if ("e-mail".Equals(info[0]))
                    {
                        this.Mail = info[1];
                    }
                    else if ("nic-hdl".Equals(info[0]))
                    {
                        this.NICHDL = info[1];
                    }
                    else if ("remarks".Equals(info[0]))
                    {
                        this.addRemark(info[1]);
                    }
                    else if ("changed".Equals(info[0]))
                    {
                        this.Changed = info[1];
                    }
                    else if ("source".Equals(info[0]))
                    {
                        this.Source = info[1];
                    }
                    else if ("mnt-by".Equals(info[0]))
                    {
                        this.MNTBy = info[1];
                    }
                }
            }

            /// <summary>
            /// Each add method appends; parse uses them for the repeatable keys.
            /// </summary>
            public void addAddress(String address)
            {
                this.address.Add(address);
            }

            public void addPhone(String phone)
            {
                this.phone.Add(phone);
            }

            public void addFax(String fax)
            {
                this.fax.Add(fax);
            }

            public void addRemark(String remark)
            {
                remarks.Add(remark);
            }

            public List<String> Address 
            {
                get { return address; }
            }

            public List<String> Phone
            {
                get { return phone; }
            }

            public List<String> Fax
            {
                get { return fax; }
            }

            public List<String> Remarks
            {
                get { return remarks; }
            }

            public String Person
            {
                get { return person; }
                set { person = value; }
            }

            public String Country
            {
                get { return country; }
                set { country = value; }
            }

            public String Mail
            {
                get { return mail; }
                set { mail = value; }
            }

            public String NICHDL
            {
                get { return nicHDL; }
                set { nicHDL = value; }
            }

            public String MNTBy
            {
                get { return mntBy; }
                set { mntBy = value; }
            }

            public String Changed
            {
                get { return changed; }
                set { changed = value; }
            }

            public String Source
            {
                get { return source; }
                set { source = value; }
            }
        }
    }
}
