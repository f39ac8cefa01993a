// Stands in for System.DirectoryServices.ActiveDirectory's DirectoryContext, Forest, Domain,
// DomainCollection, TrustRelationshipInformation and its collection. A forest is read from the
// directory a context reaches (DirectoryServer.cs): its domains are the crossRef entries of the
// configuration partition (nCName, dnsRoot, nETBIOSName), its root is the domain that holds the
// configuration partition (CN=Configuration,<root>), its trusts are the root domain's trustedDomain
// entries under CN=System (trustPartner). A domain's parent is the domain whose DN its own ends with.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        Domain = 0,
        Forest = 1,
        DirectoryServer = 2,
        ConfigurationSet = 3,
        ApplicationPartition = 4
    }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            ContextType = contextType;
            Name = name;
            UserName = username;
            Password = password;
        }

        public DirectoryContextType ContextType { get; private set; }
        public string Name { get; private set; }
        public string UserName { get; private set; }
        internal string Password { get; private set; }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message)
            : base(message)
        {
        }
    }

    public class Forest
    {
        readonly List<string[]> m_domains = new List<string[]>();   // nCName, dnsRoot
        readonly List<string> m_trusts = new List<string>();
        string m_rootDN;

        public string Name { get; private set; }

        public DomainCollection Domains
        {
            get
            {
                List<Domain> domains = new List<Domain>();
                foreach (string[] d in m_domains)
                    domains.Add(new Domain(this, d[0], d[1]));
                return new DomainCollection(domains);
            }
        }

        public TrustRelationshipInformationCollection GetAllTrustRelationships()
        {
            List<TrustRelationshipInformation> trusts = new List<TrustRelationshipInformation>();
            foreach (string partner in m_trusts)
                trusts.Add(new TrustRelationshipInformation(partner));
            return new TrustRelationshipInformationCollection(trusts);
        }

        public static Forest GetForest(DirectoryContext context)
        {
            if (context.ContextType != DirectoryContextType.Forest && context.ContextType != DirectoryContextType.DirectoryServer)
                throw new ArgumentException("Only a forest or a directory server context names a forest.", "context");
            string domainDN;
            Forest forest = Read(context, out domainDN);
            if (context.ContextType == DirectoryContextType.Forest && !string.Equals(domainDN, forest.m_rootDN, StringComparison.OrdinalIgnoreCase))
                throw new ActiveDirectoryObjectNotFoundException("The specified forest does not exist or cannot be contacted.");
            return forest;
        }

        /// <summary>
        /// Reads the forest of the directory the context names; domainDN is the domain the name
        /// stands for (a forest or domain context), else the server's own domain.
        /// </summary>
        internal static Forest Read(DirectoryContext context, out string domainDN)
        {
            AdsPath path = new AdsPath { Host = context.Name };
            try
            {
                DirectoryServer server = new DirectoryServer(path, context.UserName, context.Password);
                if (context.ContextType != DirectoryContextType.DirectoryServer && server.DomainOfHost == null)
                    throw new ActiveDirectoryObjectNotFoundException("The specified domain does not exist or cannot be contacted.");
                domainDN = server.BaseDN;
                Forest forest = new Forest();
                forest.m_rootDN = server.RootDseValue("configurationNamingContext").Substring("CN=Configuration,".Length);
                foreach (LdapEntry partition in server.Partitions(""))
                {
                    string[] d = { partition.getAttribute("nCName").StringValue, partition.getAttribute("dnsRoot").StringValue };
                    forest.m_domains.Add(d);
                    if (string.Equals(d[0], forest.m_rootDN, StringComparison.OrdinalIgnoreCase))
                        forest.Name = d[1];
                }
                foreach (LdapEntry trust in server.Search("CN=System," + forest.m_rootDN, LdapConnection.SCOPE_ONE,
                    "(objectClass=trustedDomain)", new string[] { "trustPartner" }, 0, 0))
                    if (trust.getAttribute("trustPartner") != null)
                        forest.m_trusts.Add(trust.getAttribute("trustPartner").StringValue);
                return forest;
            }
            catch (DirectoryServicesCOMException e)
            {
                if (e.ErrorCode == unchecked((int)0x8007052E))
                    throw new AuthenticationException(e.Message, e);
                throw;
            }
            catch (COMException e)
            {
                throw new ActiveDirectoryObjectNotFoundException(e.Message);
            }
        }

        internal Domain DomainOf(string dn)
        {
            foreach (string[] d in m_domains)
                if (string.Equals(d[0], dn, StringComparison.OrdinalIgnoreCase))
                    return new Domain(this, d[0], d[1]);
            throw new ActiveDirectoryObjectNotFoundException("The specified domain does not exist or cannot be contacted.");
        }
    }

    public class Domain
    {
        readonly string m_dn;

        internal Domain(Forest forest, string dn, string name)
        {
            Forest = forest;
            m_dn = dn;
            Name = name;
        }

        public string Name { get; private set; }
        public Forest Forest { get; private set; }

        public Domain Parent
        {
            get
            {
                Domain parent = null;
                foreach (Domain d in Forest.Domains)
                    if (m_dn.EndsWith("," + d.m_dn, StringComparison.OrdinalIgnoreCase) && (parent == null || d.m_dn.Length > parent.m_dn.Length))
                        parent = d;
                return parent;
            }
        }

        public static Domain GetDomain(DirectoryContext context)
        {
            if (context.ContextType != DirectoryContextType.Domain && context.ContextType != DirectoryContextType.DirectoryServer)
                throw new ArgumentException("Only a domain or a directory server context names a domain.", "context");
            string domainDN;
            Forest forest = Forest.Read(context, out domainDN);
            return forest.DomainOf(domainDN);
        }
    }

    public class DomainCollection : ReadOnlyCollectionBase
    {
        internal DomainCollection(List<Domain> domains)
        {
            InnerList.AddRange(domains);
        }

        public Domain this[int index]
        {
            get { return (Domain)InnerList[index]; }
        }
    }

    public class TrustRelationshipInformation
    {
        internal TrustRelationshipInformation(string targetName)
        {
            TargetName = targetName;
        }

        public string TargetName { get; private set; }
    }

    public class TrustRelationshipInformationCollection : ReadOnlyCollectionBase
    {
        internal TrustRelationshipInformationCollection(List<TrustRelationshipInformation> trusts)
        {
            InnerList.AddRange(trusts);
        }

        public TrustRelationshipInformation this[int index]
        {
            get { return (TrustRelationshipInformation)InnerList[index]; }
        }
    }
}
