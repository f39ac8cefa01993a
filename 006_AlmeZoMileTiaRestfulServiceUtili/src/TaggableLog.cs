/*
 * Maps database rows of several log kinds into typed objects and back into a fixed 17-column
 * DataTable. TaggedLog.transform reads one row's columns by name, createDatatable builds the
 * output schema, and createRow copies an object's properties into a new row of that table, so the
 * column names in those two methods must stay matched. TaggableLog adds four Query fields used as
 * lookup keys. Each subclass overrides transform for its own source columns, sets a fixed Category
 * from 0 to 3, and copies source values into the matching Query fields.
 */
using System;
using System.Data;
using System.Linq;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class TaggedLog
    {
        /// <summary>
        /// Fills every property from the row by column name, and a missing column makes the row
        /// indexer throw ArgumentException. Convert.ToString turns DBNull into an empty string, but
        /// Convert.ToInt32 and ToInt64 throw on DBNull, so the id, category, score and rating
        /// columns must not be null.
        /// </summary>
        public virtual void transform(DataRow row)
        {
            // data from log
            this.SID = Convert.ToInt64(row["id"]);
            this.Category = Convert.ToInt32(row["category"]);
            this.InterestedHost = Convert.ToString(row["interestedHost"]);
            this.HostOwner = Convert.ToString(row["hostOwner"]);
            this.Department = Convert.ToString(row["department"]);
            this.Service = Convert.ToString(row["service"]);
            this.DeviceType = Convert.ToString(row["DeviceType"]);
            this.MACAddress = Convert.ToString(row["MACAddress"]);
            this.ReverseDNS = Convert.ToString(row["reverseDNS"]);
            this.Destination = Convert.ToString(row["destination"]);
            this.Registrar = Convert.ToString(row["Registrar"]);
            this.Registrant = Convert.ToString(row["Registrant"]);
            // Any failure converting CreatedDate, including DBNull or an unparsable string, leaves
            // the date null instead of aborting the whole row.
            try
            {
                this.CreatedDate = Convert.ToDateTime(row["CreatedDate"]);
            }
            catch (Exception)
            {
                this.CreatedDate = null;
            }
            this.OverallScore = Convert.ToInt32(row["overallScore"]);
            this.IPRating = Convert.ToInt32(row["ipRating"]);
            this.URLRating = Convert.ToInt32(row["urlRating"]);
            this.FileRating = Convert.ToInt32(row["fileRating"]);
        }

        /// <summary>
        /// Builds an empty table whose column names match those createRow writes. No constraints
        /// are set, so every column keeps the default of accepting DBNull.
        /// </summary>
        public static DataTable createDatatable()
        {
            DataTable table = new DataTable();
            DataColumn column = new DataColumn();
            // Type.GetType with a full core type name such as System.Int64 resolves to the same
            // type as typeof(long); the remaining columns repeat this pattern.
            column.DataType = System.Type.GetType("System.Int64");
            column.ColumnName = "SID";
            DataColumn column2 = new DataColumn();
            column2.DataType = System.Type.GetType("System.Int16");
            column2.ColumnName = "Category";
            DataColumn column3 = new DataColumn();
            column3.DataType = System.Type.GetType("System.String");
            column3.ColumnName = "InterestedHost";
            DataColumn column4 = new DataColumn();
            column4.DataType = System.Type.GetType("System.String");
            column4.ColumnName = "HostOwner";
            DataColumn column5 = new DataColumn();
            column5.DataType = System.Type.GetType("System.String");
            column5.ColumnName = "Department";
            DataColumn column6 = new DataColumn();
            column6.DataType = System.Type.GetType("System.String");
            column6.ColumnName = "Service";
            DataColumn column7 = new DataColumn();
            column7.DataType = System.Type.GetType("System.String");
            column7.ColumnName = "DeviceType";
            DataColumn column8 = new DataColumn();
            column8.DataType = System.Type.GetType("System.String");
            column8.ColumnName = "MACAddress";
            DataColumn column9 = new DataColumn();
            column9.DataType = System.Type.GetType("System.String");
            column9.ColumnName = "ReverseDNS";
            DataColumn column10 = new DataColumn();
            column10.DataType = System.Type.GetType("System.String");
            column10.ColumnName = "Destination";
            DataColumn column11 = new DataColumn();
            column11.DataType = System.Type.GetType("System.String");
            column11.ColumnName = "Registrar";
            DataColumn column12 = new DataColumn();
            column12.DataType = System.Type.GetType("System.String");
            column12.ColumnName = "Registrant";
            DataColumn column13 = new DataColumn();
            column13.DataType = System.Type.GetType("System.DateTime");
            column13.ColumnName = "CreatedDate";
            DataColumn column14 = new DataColumn();
            column14.DataType = System.Type.GetType("System.Int32");
            column14.ColumnName = "OverallScore";
            DataColumn column15 = new DataColumn();
            column15.DataType = System.Type.GetType("System.Int32");
            column15.ColumnName = "IPRating";
            DataColumn column16 = new DataColumn();
            column16.DataType = System.Type.GetType("System.Int32");
            column16.ColumnName = "URLRating";
            DataColumn column17 = new DataColumn();
            column17.DataType = System.Type.GetType("System.Int32");
            column17.ColumnName = "FileRating";

            // Columns are added in declaration order, which fixes their ordinals: 0 for SID
            // through 16 for FileRating.
            table.Columns.Add(column);
            table.Columns.Add(column2);
            table.Columns.Add(column3);
            table.Columns.Add(column4);
            table.Columns.Add(column5);
            table.Columns.Add(column6);
            table.Columns.Add(column7);
            table.Columns.Add(column8);
            table.Columns.Add(column9);
            table.Columns.Add(column10);
            table.Columns.Add(column11);
            table.Columns.Add(column12);
            table.Columns.Add(column13);
            table.Columns.Add(column14);
            table.Columns.Add(column15);
            table.Columns.Add(column16);
            table.Columns.Add(column17);
            return table;
        }

        /// <summary>
        /// Creates a row with the given table's schema and fills it from this object, but does not
        /// add it, so the caller must pass it to table.Rows.Add. The table should come from
        /// createDatatable, because assigning to a column name the table lacks throws
        /// ArgumentException.
        /// </summary>
        public DataRow createRow(DataTable table)
        {
            DataRow r = table.NewRow();
            r["SID"] = this.SID;
            r["Category"] = this.Category;
            r["InterestedHost"] = this.InterestedHost;
            r["HostOwner"] = this.HostOwner;
            r["Department"] = this.Department;
            r["Service"] = this.Service;
            r["DeviceType"] = this.DeviceType;
            r["MACAddress"] = this.MACAddress;
            r["ReverseDNS"] = this.ReverseDNS;
            r["Destination"] = this.Destination;
            r["Registrar"] = this.Registrar;
            r["Registrant"] = this.Registrant;
            // A null date is written as DBNull.Value so the cell reads as a database null.
            if (!this.CreatedDate.HasValue)
                r["CreatedDate"] = DBNull.Value;
            else
                r["CreatedDate"] = this.CreatedDate;
            r["OverallScore"] = this.OverallScore;
            r["IPRating"] = this.IPRating;
            r["URLRating"] = this.URLRating;
            r["FileRating"] = this.FileRating;
            return r;
        }

        /// <summary>
        /// Receives the source row's id column in every transform override.
        /// </summary>
        public long SID { get; set; }
        public int Category { get; set; }
        public string InterestedHost { get; set; }
        public string HostOwner { get; set; }
        public string Department { get; set; }
        public string Service { get; set; }
        public string DeviceType { get; set; }
        public string MACAddress { get; set; }
        public string ReverseDNS { get; set; }
        public string Destination { get; set; }
        public string Registrar { get; set; }
        public string Registrant { get; set; }
        public DateTime? CreatedDate { get; set; }
        public int OverallScore { get; set; }
        public int IPRating { get; set; }
        public int URLRating { get; set; }
        public int FileRating { get; set; }
    }

    /// <summary>
    /// Adds the lookup values: internal IP, URL, external IP and file SHA-1. Each subclass fills
    /// only the ones its source provides, and the rest stay null.
    /// </summary>
    public class TaggableLog : TaggedLog
    {
        public string QueryInternalIP { get; set; }
        public string QueryURL { get; set; }
        public string QueryExternalIP { get; set; }
        public string QueryFileSha1 { get; set; }
    }

    public class DDILog : TaggableLog
    {
        /// <summary>
        /// Replaces the base mapping without calling base.transform, so the row needs only the
        /// columns read here and base properties such as InterestedHost keep their defaults.
        /// Category 0 marks this kind.
        /// </summary>
        public override void transform(DataRow row)
        {
            this.SID = Convert.ToInt64(row["id"]);
            this.Category = 0;
            this.InterestedIP = Convert.ToString(row["SLF_InterestedIP"]);
            // Each source value is copied into its Query counterpart, so code working with
            // TaggableLog can read it without knowing the subclass.
            this.QueryInternalIP = this.InterestedIP;
            this.PeerIPAddress = Convert.ToString(row["SLF_PeerIP"]);
            this.QueryExternalIP = PeerIPAddress;
            this.URL = Convert.ToString(row["URL"]);
            this.QueryURL = this.URL;
            this.Domain = Convert.ToString(row["DomainName"]);
            this.Filesha1 = Convert.ToString(row["SHA1"]);
            this.QueryFileSha1 = Filesha1;
            // Equals(DBNull.Value) substitutes 0 for a null value before conversion, since
            // Convert.ToInt32 throws on DBNull. The same guard recurs for every nullable integer
            // below.
            this.ECESeverityCode = Convert.ToInt32(row["ECE_SeverityCode"].Equals(DBNull.Value)?0:row["ECE_SeverityCode"]);
            this.URLDetectionType = Convert.ToInt32(row["URLDetectionType"].Equals(DBNull.Value) ? 0 : row["URLDetectionType"]);
        }

        public string PeerIPAddress { get; set; }
        public string URL { get; set; }
        public string Filesha1 { get; set; }
        public string InterestedIP { get; set; }
        public string Domain { get; set; }
        public int ECESeverityCode { get; set; }
        public int URLDetectionType { get; set; }
    }

    public class DDEILog : TaggableLog
    {
        /// <summary>
        /// Maps a mail log row as Category 1 and copies only the relay server IP into a Query
        /// field. FileRating and URLRating fill the inherited base ratings, with a null becoming 0.
        /// </summary>
        public override void transform(DataRow row)
        {
            this.SID = Convert.ToInt64(row["id"]);
            this.Category = 1;
            this.Sender = Convert.ToString(row["SLF_Sender"]);
            this.Recipient = Convert.ToString(row["SLF_Recipient"]);
            this.HeaderFrom = Convert.ToString(row["SLF_MailHeaderFrom"]);
            this.HeaderTo = Convert.ToString(row["SLF_MailHeaderTo"]);
            this.RelayServerIP = Convert.ToString(row["SLF_RelayServerIP"]);
            this.QueryExternalIP = RelayServerIP;
            this.FileRating = Convert.ToInt32(row["FileRating"].Equals(DBNull.Value) ? 0 : row["FileRating"]);
            this.URLRating = Convert.ToInt32(row["URLRating"].Equals(DBNull.Value) ? 0 : row["URLRating"]);
            this.Severity = Convert.ToInt32(row["SLF_SeverityLevel"].Equals(DBNull.Value) ? 0 : row["SLF_SeverityLevel"]);
        }

        public string Sender { get; set; }
        public string Recipient { get; set; }
        public string HeaderFrom { get; set; }
        public string HeaderTo { get; set; }
        public string RelayServerIP { get; set; }
        public int Severity { get; set; }

    }

    public class DDEIFileLog : TaggableLog
    {
        /// <summary>
        /// Category 2; reads the attachment SHA-1 and SLF_SBXRiskLevel, storing a null risk level
        /// as 0.
        /// </summary>
        public override void transform(DataRow row)
        {
            this.SID = Convert.ToInt64(row["id"]);
            this.Category = 2;
            this.FileSHA1 = Convert.ToString(row["SLF_AttachmentSHA1"]);
            this.RiskLevel = Convert.ToInt32(row["SLF_SBXRiskLevel"].Equals(DBNull.Value) ? 0 : row["SLF_SBXRiskLevel"]);
        }

        public string FileSHA1 { get; set; }
        public int RiskLevel { get; set; }
    }
    public class DDEIURLLog : TaggableLog
    {
        /// <summary>
        /// Category 3; the URL comes from SLF_URL, not the URL column that DDILog reads, and is
        /// also copied into QueryURL.
        /// </summary>
        public override void transform(DataRow row)
        {
            this.SID = Convert.ToInt64(row["id"]);
            this.Category = 3;
            this.URL = Convert.ToString(row["SLF_URL"]);
            this.QueryURL = this.URL;
            this.URLDetectionType = Convert.ToInt32(row["URLDetectionType"].Equals(DBNull.Value) ? 0 : row["URLDetectionType"]);
            this.RiskLevel = Convert.ToInt32(row["SLF_SBXRiskLevel"].Equals(DBNull.Value) ? 0 : row["SLF_SBXRiskLevel"]);
       }

        public string URL { get; set; }
        public int URLDetectionType { get; set; }
        public int RiskLevel { get; set; }
    }
}
