using System.IO;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace AlmeZo.CALLEDOR.Utilities.Configuration
{
    /// <summary>
    /// Reads a connection string of a web application from its config file,
    /// &lt;HomeDirectory&gt;/WebUI&lt;vpath&gt;/Web.Config (vpath "/WebApp" gives WebUI/WebApp/Web.Config):
    /// /configuration/connectionStrings/add[@name=key], whose connectionString attribute holds the
    /// string encrypted with EncryptDecrypt.NewEncryptStr and whose providerName defaults to
    /// System.Data.SqlClient.
    /// </summary>
    public class SystemConnectionStrings : IConnectionString
    {
        public const string DefaultProvider = "System.Data.SqlClient";

        private string m_vpath;
        private string m_key;

        public SystemConnectionStrings(string vpath, string key)
        {
            m_vpath = vpath;
            m_key = key;
        }

        public string ConnStrKey
        {
            get { return m_key; }
        }

        /// <summary>
        /// Full path of the web application's config file.
        /// </summary>
        public string ConfigFile
        {
            get
            {
                string path = Path.Combine(ProductHome.Directory, "WebUI");
                // Both '/' and '\' separate parts and empty parts are dropped, so "/WebApp/" and
                // "\WebApp" give the same path, and an empty vpath gives WebUI/Web.Config.
                foreach (string part in m_vpath.Split(new char[] { '/', '\\' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    path = Path.Combine(path, part);
                }
                return Path.Combine(path, "Web.Config");
            }
        }

        /// <summary>
        /// Looks up the given key, not the one passed to the constructor.
        /// </summary>
        public string GetConnectionString(string key, out string providerName)
        {
            string file = ConfigFile;
            XmlDocument doc = new XmlDocument();
            // Throws if the file is missing or is not well-formed XML.
            doc.Load(file);

            XmlElement add = null;
            foreach (XmlElement e in doc.SelectNodes("/configuration/connectionStrings/add"))
            {
                // Names compare case-sensitively, and the loop does not stop, so when several
                // entries share a name the last one wins.
                if (e.GetAttribute("name") == key)
                {
                    add = e;
                }
            }
            if (add == null)
            {
                throw new CalledorException(string.Format("Connection string '{0}' is not in {1}", key, file));
            }

            // GetAttribute returns an empty string for a missing attribute, so a missing
            // providerName and an empty one both fall back to DefaultProvider.
            providerName = add.GetAttribute("providerName");
            if (providerName == string.Empty)
            {
                providerName = DefaultProvider;
            }
            return new EncryptDecrypt().NewDecryptStr(add.GetAttribute("connectionString"));
        }

        public string GetConnectionString(out string providerName)
        {
            return GetConnectionString(m_key, out providerName);
        }
    }
}
