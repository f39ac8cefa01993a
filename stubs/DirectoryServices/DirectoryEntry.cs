// Stands in for System.DirectoryServices.DirectoryEntry, DirectoryEntries, PropertyCollection,
// PropertyValueCollection and DirectoryServicesCOMException. An entry is a path and credentials; it
// binds on first use (Properties, Guid, NativeObject, Children) through DirectoryServer.cs. Guid
// comes from objectGUID, SchemaClassName is the entry's most specific (last) objectClass.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public class DirectoryServicesCOMException : COMException
    {
        internal DirectoryServicesCOMException(string message, int hr)
            : base(message, hr)
        {
        }
    }

    public class DirectoryEntry : IDisposable
    {
        readonly string m_path;
        PropertyCollection m_properties;

        public DirectoryEntry(string path)
        {
            m_path = path;
        }

        public DirectoryEntry(string path, string username, string password)
            : this(path)
        {
            Username = username;
            Password = password;
        }

        internal DirectoryEntry(string path, string username, string password, Dictionary<string, List<object>> values)
            : this(path, username, password)
        {
            m_properties = new PropertyCollection(values);
        }

        public string Path { get { return m_path; } }
        public string Username { get; set; }
        public string Password { get; set; }

        public PropertyCollection Properties
        {
            get
            {
                if (m_properties == null)
                {
                    DirectoryServer server = Open();
                    m_properties = new PropertyCollection(DirectoryServer.Values(server.Path.IsRootDse
                        ? server.RootDse : server.Read(server.BaseDN, null)));
                }
                return m_properties;
            }
        }

        /// <summary>The relative name, e.g. "OU=Sales".</summary>
        public string Name
        {
            get
            {
                string dn = AdsPath.Parse(m_path).DN;
                if (dn.Length == 0)
                    dn = (string)Properties["distinguishedName"].Value ?? "";
                for (int i = 0; i < dn.Length; i++)
                {
                    if (dn[i] == '\\')
                        i++;
                    else if (dn[i] == ',')
                        return dn.Substring(0, i);
                }
                return dn;
            }
        }

        public string SchemaClassName
        {
            get
            {
                PropertyValueCollection classes = Properties["objectClass"];
                return classes.Count == 0 ? "" : (string)classes[classes.Count - 1];
            }
        }

        public Guid Guid
        {
            get
            {
                byte[] guid = Properties["objectGUID"].Value as byte[];
                return guid == null ? Guid.Empty : new Guid(guid);
            }
        }

        /// <summary>Binds with the entry's credentials; throws when the bind fails.</summary>
        public object NativeObject
        {
            get
            {
                DirectoryServer server = Open();
                server.Read(server.Path.IsRootDse ? "" : server.BaseDN, new string[] { "1.1" });
                // Returns the entry itself, not the bound ADSI COM object that the real property
                // returns.
                return this;
            }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        internal DirectoryServer Open()
        {
            return new DirectoryServer(AdsPath.Parse(m_path), Username, Password);
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        readonly DirectoryEntry m_parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            m_parent = parent;
        }

        public IEnumerator GetEnumerator()
        {
            List<DirectoryEntry> children = new List<DirectoryEntry>();
            DirectoryServer server = m_parent.Open();
            foreach (LdapEntry child in server.Search(server.BaseDN, LdapConnection.SCOPE_ONE, "(objectClass=*)", null, 0, 0))
                children.Add(new DirectoryEntry(server.Path.ToPath(DirectoryServer.DN(child)), m_parent.Username, m_parent.Password, DirectoryServer.Values(child)));
            return children.GetEnumerator();
        }
    }

    public class PropertyCollection
    {
        readonly Dictionary<string, List<object>> m_values;

        internal PropertyCollection(Dictionary<string, List<object>> values)
        {
            m_values = values;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                List<object> values;
                return new PropertyValueCollection(m_values.TryGetValue(propertyName, out values) ? values : new List<object>());
            }
        }
    }

    public class PropertyValueCollection : ReadOnlyCollectionBase
    {
        internal PropertyValueCollection(List<object> values)
        {
            InnerList.AddRange(values);
        }

        public object this[int index]
        {
            get { return InnerList[index]; }
        }

        /// <summary>Null without values, the value itself for one, an array for several.</summary>
        public object Value
        {
            get { return Count == 0 ? null : Count == 1 ? InnerList[0] : InnerList.ToArray(); }
        }
    }
}
