// Stands in for the ActiveDs COM classes ADSystemInfoClass and NameTranslateClass (activeds.tlb)
// with the members 012 AccountCreator calls. NameTranslate turns an NT4 name (DOMAIN\sam, type 3)
// into a distinguished name (type 1) and back, by searching the directory over LDAP
// (System.DirectoryServices) at the domain given to Init. The NetBIOS name is the nETBIOSName of
// the domain's partition under the rootDSE's configurationNamingContext.
using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace ActiveDs
{
    /// <summary>
    /// This class is empty here, unlike the ActiveDs class, which exposes the user's and computer's
    /// directory names.
    /// </summary>
    public class ADSystemInfoClass
    {
    }

    public class NameTranslateClass
    {
        const int ADS_NAME_TYPE_1779 = 1;
        const int ADS_NAME_TYPE_NT4 = 3;
        const int E_ADS_NOT_FOUND = unchecked((int)0x80072116);
        const int E_NO_SUCH_DOMAIN = unchecked((int)0x8007054B);
        const int E_ADS_BAD_PARAMETER = unchecked((int)0x80005008);

        string _server;
        string _dn;
        string _nt4;

        /// <summary>
        /// lnSetType is ignored here; ActiveDs uses it to choose domain, server or global catalog
        /// initialisation.
        /// </summary>
        public void Init(int lnSetType, string bstrADsPath)
        {
            _server = bstrADsPath;
            _dn = _nt4 = null;
        }

        public void Set(int lnSetType, string bstrADsPath)
        {
            SearchResult found;
            if (lnSetType == ADS_NAME_TYPE_NT4)
            {
                int slash = bstrADsPath.IndexOf('\\');
                if (slash < 0)
                    throw new COMException("Name is not DOMAIN\\user: " + bstrADsPath, E_ADS_BAD_PARAMETER);
                found = FindOne(Root(), "(sAMAccountName=" + Escape(bstrADsPath.Substring(slash + 1)) + ")");
            }
            else if (lnSetType == ADS_NAME_TYPE_1779)
            {
                found = FindOne(Entry(bstrADsPath), "(objectClass=*)", SearchScope.Base);
            }
            else
            {
                throw new COMException("Name type not supported: " + lnSetType, E_ADS_BAD_PARAMETER);
            }
            _dn = (string)found.Properties["distinguishedName"][0];
            _nt4 = NetBiosName(_dn) + "\\" + (string)found.Properties["sAMAccountName"][0];
        }

        public string Get(int lnFormatType)
        {
            if (_dn == null)
                throw new COMException("No name set.", E_ADS_BAD_PARAMETER);
            if (lnFormatType == ADS_NAME_TYPE_1779)
                return _dn;
            if (lnFormatType == ADS_NAME_TYPE_NT4)
                return _nt4;
            throw new COMException("Name type not supported: " + lnFormatType, E_ADS_BAD_PARAMETER);
        }

        DirectoryEntry Entry(string dn)
        {
            return new DirectoryEntry("LDAP://" + _server + (string.IsNullOrEmpty(dn) ? "" : "/" + dn));
        }

        DirectoryEntry Root()
        {
            return Entry(null);
        }

        static SearchResult FindOne(DirectoryEntry root, string filter, SearchScope scope = SearchScope.Subtree)
        {
            SearchResult found;
            try
            {
                DirectorySearcher searcher = new DirectorySearcher(root, filter, new string[] { "distinguishedName", "sAMAccountName", "nETBIOSName" }, scope);
                found = searcher.FindOne();
            }
            catch (COMException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new COMException("The domain cannot be reached: " + ex.Message, E_NO_SUCH_DOMAIN);
            }
            if (found == null || found.Properties["distinguishedName"].Count == 0)
                throw new COMException("No such object: " + filter, E_ADS_NOT_FOUND);
            return found;
        }

        string NetBiosName(string dn)
        {
            string domainDN = dn.Substring(Math.Max(0, dn.IndexOf("DC=", StringComparison.OrdinalIgnoreCase)));
            string configNC = Entry("rootDSE").Properties["configurationNamingContext"].Value.ToString();
            return (string)FindOne(Entry(configNC), "(&(nETBIOSName=*)(nCName=" + Escape(domainDN) + "))").Properties["nETBIOSName"][0];
        }

        static string Escape(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }
}
