/*
 * Wraps one Active Directory container reached over LDAP and walks it into flat dictionaries for
 * storage. A constructor binds a DirectoryEntry to the given path, with credentials when a
 * username is given. EnumerateOUAndMachineByADPath first builds the DNS-to-NetBIOS domain map,
 * then walks the children, recording OUs, containers and computers by GUID and giving each visited
 * container a nested-set left/right pair. Child containers are walked by new wrapper instances
 * that share the same three dictionaries, so their records land in the top-level wrapper's
 * collections. QueryADUserObj runs a paged subtree search on the same entry, and Dispose releases
 * the entry, the searcher and the last result set.
 */
using System;
using System.DirectoryServices;
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    public class ADServerWrapper
    {
        #region Constants
        /// <summary>
        /// Record type codes written to ADOuComputerRecord.type: folders (OUs, containers and the
        /// root) get TYPE_OU_DN, and computers get TYPE_COMPUTER.
        /// </summary>
        private const string TYPE_OU_DN = "1";
        private const string TYPE_COMPUTER = "2";
        #endregion
        #region Fields & Properties
        static log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(ADServerWrapper));

        // Some details for AD Service.  
        private DirectoryEntry m_ADEntryObject;

        /// <summary>
        /// Searcher and results of the last QueryADUserObj call, kept as fields so Dispose can
        /// release them; a collection returned earlier is disposed along with them.
        /// </summary>
        private DirectorySearcher m_ADSearcher;
        private SearchResultCollection m_ADSrc;

        #region AD OU Related Variables
        /// <summary>
        /// Display name of the bound container, read only by GetRootRecord.
        /// </summary>
        private string m_strADName;
        /// <summary>
        /// Credentials reused for every child wrapper and for the rootDSE and configuration
        /// lookups; a null or empty username makes InitADEntryObject bind without credentials.
        /// </summary>
        private string m_strUsername;
        private string m_strPassword;
        #endregion

        // dictionary used for storing domain name maps
        private Dictionary<string, string> m_dicDomainMap;

        // Dictionary used for storing OuComputer records.
        private Dictionary<string, ADOuComputerRecord> m_dictOuComputer;

        /// <summary>
        /// Keyed by object GUID string. It holds the root record (three-argument Init only) plus
        /// every folder and computer found by enumeration, and it is returned by reference, so
        /// callers see the live dictionary.
        /// </summary>
        public Dictionary<string, ADOuComputerRecord> OuComputerList
        {
            get { return m_dictOuComputer; }
        }

        // Dictionary used for storing OuTree records.
        private Dictionary<string, ADOuTreeRecord> m_dictOuTree;

        /// <summary>
        /// Nested-set records keyed by container GUID string, one per visited container, each added
        /// only after that container's descendants are done.
        /// </summary>
        public Dictionary<string, ADOuTreeRecord> OuTree
        {
            get { return m_dictOuTree; }
        }

        /// <summary>
        /// Maps dnsroot names to NetBIOS names; on the non-dictionary constructors it stays null
        /// until CollectDomainName2NetBiosName runs.
        /// </summary>
        public Dictionary<string, string> DomainNetBIOSNameMap
        {
            get { return m_dicDomainMap; }
        }

        /// <summary>
        /// GUID of the bound entry, captured at bind time; enumeration passes it as the parent GUID
        /// of each direct child's record.
        /// </summary>
        private Guid m_guidSelf;
        /// <summary>
        /// Parent GUID supplied at setup; only GetRootRecord reads it.
        /// </summary>
        private Guid m_guidParent;

        // The full path of Ou location.
        private string m_strADPath = string.Empty;

        #endregion

        #region ADService Query Type

        /// <summary>
        /// Controls how far EnumerateOUAndMachine goes. AD_QUERY_OU_ONE_LEVEL records folders
        /// without descending, the other modes descend into every OU and container, and only
        /// AD_QUERY_OU_CN_TREE also records computers. AD_QUERY_CN_LIST has no case of its own in
        /// these methods, so it behaves like AD_QUERY_OU_TREE.
        /// </summary>
        private enum ADServiceQueryType
        {
            AD_QUERY_OU_ONE_LEVEL = 1,
            AD_QUERY_OU_TREE = 2,
            AD_QUERY_OU_CN_TREE = 3,
            AD_QUERY_CN_LIST = 4
        }

        #endregion

        #region Constructor
        /// <summary>
        /// Binds as the current process identity; the root record is added and the dictionaries
        /// start empty.
        /// </summary>
        public ADServerWrapper(string strOuPath)
        {
            Init(strOuPath, null, null);
        }
        public ADServerWrapper(string strOuPath, string strUsername, string strPassword)
        {
            Init(strOuPath, strUsername, strPassword);
        }
        /// <summary>
        /// Global-catalog variant; see the four-argument Init for what it sets up.
        /// </summary>
        public ADServerWrapper(string strOuPath, string strUsername, string strPassword, ADServiceConnectType adConnectType)
        {
            Init(strOuPath, strUsername, strPassword, adConnectType);
        }
        /// <summary>
        /// Dictionary-sharing constructors, used when walking child containers. The dictionaries
        /// passed in are kept by reference, so new records land in the creator's collections, and
        /// no root record is added.
        /// </summary>
        public ADServerWrapper(string strOuPath, Guid OuParentGUID, 
            Dictionary<string, ADOuComputerRecord> dictOuComputer,
            Dictionary<string, ADOuTreeRecord> dictOuTree,
            Dictionary<string, string> dicDomainMap)
        {
            InitWithDictionary(strOuPath, OuParentGUID, null, null, dictOuComputer, dictOuTree, dicDomainMap);
        }

        public ADServerWrapper(string strOuPath, Guid OuParentGUID, string strUsername, string strPassword,
            Dictionary<string, ADOuComputerRecord> dictOuComputer,
            Dictionary<string, ADOuTreeRecord> dictOuTree,
            Dictionary<string, string> dicDomainMap)
        {
            InitWithDictionary(strOuPath, OuParentGUID, strUsername, strPassword, dictOuComputer, dictOuTree, dicDomainMap);
        }

        /// <summary>
        /// Acts only for AD_CONNECT_TYPE_FORCE_GC. The entry is bound to the global-catalog prefix
        /// plus the bare server address taken from the path, so m_strADPath holds a host name
        /// rather than an LDAP path. No dictionaries are created on this path.
        /// </summary>
        private void Init(string strOuPath, string strUsername, string strPassword, ADServiceConnectType adConnectType)
        {
            m_log.DebugFormat("__AD__: Enter Init >>> adConnectType = {0}", (int)adConnectType);

            // This is for Global Catalog.
            try
            {
                if (adConnectType == ADServiceConnectType.AD_CONNECT_TYPE_FORCE_GC)
                {
                    m_strADPath = RetrieveServerAddr(strOuPath);
                    m_strUsername = strUsername;
                    m_strPassword = strPassword;

                    if (m_strUsername == null || m_strUsername.Length == 0)
                    {
                        m_ADEntryObject = new DirectoryEntry(AdStringDefinition.STR_GC_PREFIX + m_strADPath);
                    }
                    else
                    {
                        m_ADEntryObject = new DirectoryEntry(AdStringDefinition.STR_GC_PREFIX + m_strADPath, m_strUsername, m_strPassword);
                    }
                    m_log.InfoFormat("__AD__: CG mode -> m_strADPath = {0}", m_strADPath);
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("__AD__: << OU path: {0}, Username: {1}, Exception: {2}.", strOuPath, strUsername, e.ToString());
                // Exceptions are logged and rethrown, so a failed bind makes the constructor
                // throw.
                throw;
            }
        }
        /// <summary>
        /// Standard setup: builds the LDAP path, binds, names the root, and seeds m_dictOuComputer
        /// with the root record keyed by the entry's GUID, so enumeration later adds the children
        /// beside it.
        /// </summary>
        private void Init(string strOuPath, string strUsername, string strPassword)
        {
            try
            {
                m_log.InfoFormat("__AD__: Enter Init(strOuPath={0},strUsername={1},strPassword) >>>", strOuPath, strUsername);
                InitADPath(strOuPath);
                m_dictOuComputer = new Dictionary<string, ADOuComputerRecord>();
                m_dictOuTree = new Dictionary<string, ADOuTreeRecord>();
                m_guidParent = new Guid("00000000000000000000000000000000");
                m_strUsername = strUsername;
                m_strPassword = strPassword;
                InitADEntryObject();

                // An OU path names the root by its RDN without the OU prefix; otherwise the entry
                // is treated as a domain and its distinguishedName is turned into dotted form by
                // GetDomainName.
                if (m_ADEntryObject.Path.Contains(AdStringDefinition.STR_OU_PREFIX))
                {
                    m_strADName = m_ADEntryObject.Name.Remove(0, AdStringDefinition.STR_OU_PREFIX.Length);
                }
                else
                {
                    m_strADName = GetDomainName(m_ADEntryObject.Properties["distinguishedName"].Value.ToString());
                }
                m_dictOuComputer.Add(m_ADEntryObject.Guid.ToString(), GetRootRecord());
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("__AD__: << OU path: {0}, Username: {1}, Exception: {2}.", strOuPath, strUsername, e.ToString());
                throw;
            }
            m_log.Info("__AD__: Leave Init() <<<");
        }

        /// <summary>
        /// Differs from Init in two ways: no root record is added, and a non-OU entry is named by
        /// cutting the DC prefix off its RDN instead of reading distinguishedName.
        /// </summary>
        private void InitWithDictionary(string strOuPath, Guid OuParentGUID, string strUsername, string strPassword,
            Dictionary<string, ADOuComputerRecord> dictOuComputer,
            Dictionary<string, ADOuTreeRecord> dictOuTree,
            Dictionary<string, string> dicDomainMap)
        {
            try
            {
                InitADPath(strOuPath);
                m_guidParent = OuParentGUID;
                m_strUsername = strUsername;
                m_strPassword = strPassword;
                InitADEntryObject();

                if (m_ADEntryObject.Path.Contains(AdStringDefinition.STR_OU_PREFIX))
                {
                    m_strADName = m_ADEntryObject.Name.Remove(0, AdStringDefinition.STR_OU_PREFIX.Length);
                }
                else
                {
                    m_strADName = m_ADEntryObject.Name.Remove(0, AdStringDefinition.STR_DC_PREFIX.Length);
                }
                // Null dictionaries are replaced with empty ones; non-null ones are shared, not
                // copied.
                if (dictOuComputer == null)
                {
                    m_dictOuComputer = new Dictionary<string, ADOuComputerRecord>();
                }
                else
                {
                    m_dictOuComputer = dictOuComputer;
                }
                if (dictOuTree == null)
                {
                    m_dictOuTree = new Dictionary<string, ADOuTreeRecord>();
                }
                else
                {
                    m_dictOuTree = dictOuTree;
                }
                if (dicDomainMap == null)
                {
                    m_dicDomainMap = new Dictionary<string, string>();
                }
                else
                {
                    m_dicDomainMap = dicDomainMap;
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("__AD__: << OU path: {0}, Username: {1}, Exception: {2}.", strOuPath, strUsername, e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Adds the LDAP prefix only when the path does not already contain it, so prefixed and
        /// bare paths both work. EnumerateOUAndMachine strips the prefix from child paths and
        /// relies on this to restore it.
        /// </summary>
        private void InitADPath(string ouPath)
        {
            if (ouPath.Contains(AdStringDefinition.STR_LDAP_PREFIX))
            {
                m_strADPath = ouPath;
            }
            else
            {
                m_strADPath = AdStringDefinition.STR_LDAP_PREFIX + ouPath;
            }
        }

        private void InitADEntryObject()
        {
            if (m_strUsername == null || m_strUsername.Length == 0)
            {
                m_ADEntryObject = new DirectoryEntry(m_strADPath);
            }
            else
            {
                m_ADEntryObject = new DirectoryEntry(m_strADPath, m_strUsername, m_strPassword);
            }

            // Reading Guid forces the actual bind, so a bad path or bad credentials throw here
            // rather than when the DirectoryEntry is constructed.
            m_guidSelf = m_ADEntryObject.Guid;
        }
        #endregion

        #region Impelementation
        /// <summary>
        /// Binds with null credentials, that is, as the current process identity.
        /// </summary>
        public static bool IsAuthenticated(string strOuPath)
        {
            return IsAuthenticatedADServer(strOuPath, null, null);
        }

        public static bool IsAuthenticated(string strOuPath, string strUsername, string strPassword)
        {
            return IsAuthenticatedADServer(strOuPath, strUsername, strPassword);
        }

        /// <summary>
        /// Either returns true or rethrows: a bind failure is logged and passed on, never turned
        /// into false.
        /// </summary>
        private static bool IsAuthenticatedADServer(string strOuPath, string strUsername, string strPassword)
        {
            bool bRes = false;
            string ldapPath = string.Empty;
            
            try
            {
                // Re-define LDAP Path
                if ( strOuPath.Contains(AdStringDefinition.STR_LDAP_PREFIX) )
                    ldapPath = strOuPath;
                else
                    ldapPath = AdStringDefinition.STR_LDAP_PREFIX + strOuPath;

                DirectoryEntry adEntryObject = new DirectoryEntry(ldapPath, strUsername, strPassword);
                // Reading NativeObject forces the bind without enumerating anything below the
                // entry.
                Object ado = adEntryObject.NativeObject;
                bRes = true;

                // don't retrive child tree is for preventing DSVA from SPN attack.
                adEntryObject.Close();
                adEntryObject.Dispose();

                m_log.DebugFormat("__AD__: Check AD server is authenticate.  Result = {0}, Path = {1}.", bRes, ldapPath);
            }
            catch (DirectoryServicesCOMException dsCOMEx)
            {
                m_log.ErrorFormat("__AD__: << OU path: {0}, Username: {1}, Exception: {2}.", strOuPath, strUsername, dsCOMEx.ToString());
                throw;
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("__AD__: << OU path: {0}, Username: {1}, Exception: {2}.", strOuPath, strUsername, e.ToString());
                throw;
            }

            return bRes;
        }

        /// <summary>
        /// Runs a subtree search below the bound entry, paged by iPageSize and loading only the
        /// listed properties. Each call replaces the stored searcher and result set. It returns
        /// null when FindAll throws, so callers must check; a null propertiesToSync throws before
        /// the search starts.
        /// </summary>
        public SearchResultCollection QueryADUserObj(string strFilter, string[] propertiesToSync, int iPageSize)
        {
            m_ADSearcher = new DirectorySearcher( m_ADEntryObject );
            m_ADSearcher.Filter = strFilter;
            m_ADSearcher.PageSize = iPageSize;
            m_ADSearcher.SearchScope = SearchScope.Subtree;
            m_ADSearcher.CacheResults = false;

            foreach (string prop in propertiesToSync)
                m_ADSearcher.PropertiesToLoad.Add(prop);

            try
            {
                m_ADSrc = m_ADSearcher.FindAll();
            }
            catch ( Exception e )
            {
                m_log.Error("[ADServerWrapper]" + e.ToString());
                return null;
            }

            return m_ADSrc;
        }

        /// <summary>
        /// Fills m_dicDomainMap from the configuration partition. It reads
        /// configurationNamingContext from rootDSE on the same server, then searches that container
        /// for objects that carry NETBIOSName and maps each dnsroot to its NETBIOSName. The map is
        /// replaced with a new one first. Any exception is logged and gives false, leaving only the
        /// entries added before the failure; a duplicate dnsroot ends it the same way, because Add
        /// throws.
        /// </summary>
        public bool CollectDomainName2NetBiosName()
        {
            bool bState = false;
            DirectoryEntry entry = null;
            DirectoryEntry netbiosEntry = null;
            string netbiosAdPath = null;    // Use this to get GC's NetBiosDomainName.

            m_dicDomainMap = new Dictionary<string, string>();

            try
            {
                string ldapPath = RemoveLdapPrefixIfNecessary(m_strADPath);
                netbiosAdPath = string.Format("LDAP://{0}/rootDSE", ldapPath);
                m_log.Info("[ADServerWrapper]: RootDSE -> " + netbiosAdPath);
                entry = new DirectoryEntry(netbiosAdPath);
                // Credentials are set before Properties is read, which is when the bind happens.
                entry.Username = m_strUsername;
                entry.Password = m_strPassword;
                string configNC = entry.Properties["configurationNamingContext"].Value.ToString();

                netbiosAdPath = string.Format("LDAP://{0}/{1}", ldapPath, configNC);
                m_log.Info("[ADServerWrapper]: ConfigNC -> " + netbiosAdPath);
                netbiosEntry = new DirectoryEntry(netbiosAdPath);
                netbiosEntry.Username = m_strUsername;
                netbiosEntry.Password = m_strPassword;

                DirectorySearcher netbiosSearcher = new DirectorySearcher(netbiosEntry);
                netbiosSearcher.Filter = "(NETBIOSName=*)";
                netbiosSearcher.PropertiesToLoad.Add("dnsroot");
                netbiosSearcher.PropertiesToLoad.Add("NETBIOSName");
                SearchResultCollection netbiosSrc = netbiosSearcher.FindAll();
                foreach (SearchResult res in netbiosSrc)
                {
                    // Indexing [0] requires both properties on every result; a result missing one
                    // throws, and the method returns false.
                    string dnsroot = res.Properties["dnsroot"][0].ToString();
                    string netbiosName = res.Properties["NETBIOSName"][0].ToString();
                    m_log.InfoFormat("[ADServerWrapper]: {0} -> {1}", dnsroot, netbiosName);
                    m_dicDomainMap.Add(dnsroot, netbiosName);
                }
                
                bState = true;
            }
            catch (Exception e)
            {
                m_log.Error("[ADServerWrapper]: CollectDomainName2NetBiosName() error !!! \n" + e.ToString());
            }
            finally
            {
                if (entry != null) entry.Close();
                if (netbiosEntry != null) netbiosEntry.Close();
            }
            return bState;
        }

        private string RetrieveServerAddr(string strOuPath)
        {
            string strServerAddr = strOuPath;
            int nPos = -1;
            nPos = strServerAddr.IndexOf("//");
            if (nPos != -1)
            {
                strServerAddr = strServerAddr.Substring(nPos + 2, strServerAddr.Length - nPos - 2);
                nPos = strServerAddr.IndexOf("/");
                if (nPos != -1)
                {
                    strServerAddr = strServerAddr.Substring(0, nPos);
                }
            }
            else
            {
                nPos = strServerAddr.IndexOf("/");
                if (nPos != -1)
                {
                    strServerAddr = strServerAddr.Substring(0, nPos);
                }
            }

            return strServerAddr;
        }

        /// <summary>
        /// Releases the bound entry and the last search's results and searcher; each is checked for
        /// null, so it can run before any search.
        /// </summary>
        public void Dispose()
        {
            if (m_ADEntryObject != null)
            {
                m_ADEntryObject.Close();
                m_ADEntryObject.Dispose();
            }

            if (m_ADSrc != null)
                m_ADSrc.Dispose();

            if (m_ADSearcher != null)
                m_ADSearcher.Dispose();
        }

        /// <summary>
        /// Entry point for a full walk. The domain map must exist first, because computer records
        /// look up their NetBIOS domain in it, so if building it fails the method returns without
        /// enumerating. On entry nestedSetIndex is the next free number, and on return it equals
        /// the root container's rightIndex.
        /// </summary>
        public void EnumerateOUAndMachineByADPath(ref int nestedSetIndex)
        {
            try
            {
                if (!CollectDomainName2NetBiosName())
                    return;
                EnumerateOUAndMachine(m_guidSelf, ADServiceQueryType.AD_QUERY_OU_CN_TREE, ref nestedSetIndex);
            }
            catch(SystemException)
            {
                throw;
            }
        }

        /// <summary>
        /// Walks the direct children of the bound entry: OUs and containers become folder records
        /// and, except in one-level mode, are queued for descent; computers become computer records
        /// in CN-tree mode; anything else is skipped. Each record's parent is parentGUID, which
        /// callers pass as this entry's own GUID. Example from nestedSetIndex 0 with one child OU
        /// that has no OUs below it: root left 0, child left 1 and right 2, counter bumped to 3,
        /// root right 3.
        /// </summary>
        private void EnumerateOUAndMachine(Guid parentGUID, ADServiceQueryType type, ref int nestedSetIndex)
        {
            List<string> listUnprocessOu = new List<string>();
            string guidKey;
            string childPath;

            // Children Items.
            // enumerate sub-folders first to avoid OU & server names confliction
            foreach (DirectoryEntry child in m_ADEntryObject.Children)
            {
                // COM errors on a single child are logged and that child is skipped; other
                // exceptions, such as ArgumentException from a duplicate GUID in Add, leave the
                // loop.
                try
                {
                    guidKey = child.Guid.ToString();

                    // If is OU or CN.
                    if (IsFolderWeNeed(child))
                    {
                        m_dictOuComputer.Add(guidKey, GetFolderRecord(child, parentGUID));
                        m_log.InfoFormat("__AD__: Add folder {0} to dictOuComputer.", guidKey);

                        if (type != ADServiceQueryType.AD_QUERY_OU_ONE_LEVEL)
                        {
                            // Queued without the prefix; the child wrapper's InitADPath adds it
                            // back.
                            childPath = child.Path.ToString();
                            childPath = childPath.Remove(0, AdStringDefinition.STR_LDAP_PREFIX.Length);
                            listUnprocessOu.Add(childPath);
                            m_log.InfoFormat("__AD__: Add childPath {0} to listUnprocessOu.", childPath);
                        }
                    }
                    else if (IsComputer(type, child))
                    {
                        m_dictOuComputer.Add(guidKey, GetComputerRecord(child, parentGUID));
                        m_log.InfoFormat("__AD__: Add computer {0} to dictOuComputer.", guidKey);
                    }
                    // If is other object, such as printer or user, do nothing.
                }
                catch (System.DirectoryServices.DirectoryServicesCOMException dsEx)
                {
                    m_log.ErrorFormat("__AD__: Exception = {0}.", dsEx);
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    m_log.ErrorFormat("__AD__: Exception = {0}.", ex);
                }
                finally
                {
                    // Each child is closed whether it was recorded, skipped or failed.
                    child.Close();
                    child.Dispose();
                }
            }

            ADOuTreeRecord ouTreeRecord;
            ouTreeRecord = new ADOuTreeRecord();

            ouTreeRecord.guid = m_ADEntryObject.Guid.ToString();
            // The left index takes the current counter and advances it, and the right index is
            // read only after every descendant has numbered itself, so descendants' pairs fall
            // strictly inside this pair.
            ouTreeRecord.leftIndex = nestedSetIndex++;
            EnumerateChildOuRecursively(listUnprocessOu, parentGUID, type, ref nestedSetIndex);
            ouTreeRecord.rightIndex = nestedSetIndex;
            // Added after the recursion, so tree records go in post-order.
            m_dictOuTree.Add(m_ADEntryObject.Guid.ToString(), ouTreeRecord);
        }

        /// <summary>
        /// Creates one wrapper per queued path, sharing this wrapper's credentials and
        /// dictionaries, and walks it with its own GUID as the parent. The +1 after each child
        /// keeps the next sibling's left index above that child's right index: a child ending at
        /// right 2 is followed by a sibling starting at 3.
        /// </summary>
        private void EnumerateChildOuRecursively(List<string> listUnprocessOu,
            Guid parentGUID, ADServiceQueryType type, ref int nestedSetIndex)
        {
            ADServerWrapper adServiceChildOu;

            foreach (string childPath in listUnprocessOu)
            {
                m_log.DebugFormat("__AD__: Recursive to query child OU, path = {0}, parentGUID = {1}", childPath, parentGUID);

                adServiceChildOu = new ADServerWrapper(childPath, parentGUID, m_strUsername, m_strPassword, m_dictOuComputer, m_dictOuTree, m_dicDomainMap);
                adServiceChildOu.EnumerateOUAndMachine(adServiceChildOu.m_guidSelf, type, ref nestedSetIndex);
                nestedSetIndex = nestedSetIndex + 1;
            }
        }

        /// <summary>
        /// A child counts as a folder when IsOU or IsCN accepts its schema class.
        /// </summary>
        private bool IsFolderWeNeed(DirectoryEntry child)
        {
            if (IsOU(child))
            {
                return true;
            }
            if (IsCN(child))
            {
                return true;
            }

            return false;
        }

        private bool IsOU(DirectoryEntry child)
        {
            if (child.SchemaClassName == AdStringDefinition.STR_OU_SCHEMANAME)
            {
                return true;
            }

            return false;
        }

        private bool IsCN(DirectoryEntry child)
        {
            if (child.SchemaClassName == AdStringDefinition.STR_CON_SCHEMANAME
                || child.SchemaClassName == AdStringDefinition.STR_BUILTIN_SCHEMANAME)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Computers are recorded only in AD_QUERY_OU_CN_TREE mode; in other modes they are skipped
        /// like users or printers.
        /// </summary>
        private bool IsComputer(ADServiceQueryType type, DirectoryEntry child)
        {
            if (type == ADServiceQueryType.AD_QUERY_OU_CN_TREE &&
                child.SchemaClassName == AdStringDefinition.STR_COMPUTER_SCHEMANAME)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns a domain DN into dotted form by deleting every STR_DC_PREFIX and turning commas
        /// into dots.
        /// </summary>
        private string GetDomainName(string dn)
        {
            string domainName;

            domainName = dn.Replace(AdStringDefinition.STR_DC_PREFIX, "");
            domainName = domainName.Replace(",", ".");

            return domainName;
        }

        /// <summary>
        /// Keeps the DN from its first "DC=" onward and turns it into a dotted DNS name for lookup
        /// in m_dicDomainMap. Example: CN=PC1,OU=Sales,DC=corp,DC=example gives corp.example. It
        /// returns an empty string when the domain is not mapped; a DN without "DC=" makes
        /// Substring throw, since IndexOf returns -1.
        /// </summary>
        private string GetDomainNetBiosNameByDN(string strDN)
        {
            // trim leaf, only leave DC
            int nPos = strDN.IndexOf("DC=");
            string strDomin = strDN.Substring(nPos, strDN.Length - nPos);
            strDomin = strDomin.Replace(",DC=", ".");
            strDomin = strDomin.Replace("DC=", "");

            if (m_dicDomainMap.ContainsKey(strDomin))
            {
                return m_dicDomainMap[strDomin];
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Only a path containing "LDAP" is cut down to its server address; any other path is
        /// returned whole.
        /// </summary>
        private string RemoveLdapPrefixIfNecessary(string path)
        {
            if (path.Contains("LDAP"))
            {
                return RetrieveServerAddr(path);
            }

            return path;
        }

        private string GetDistinguishedName(DirectoryEntry entry)
        {
            string path;

            path = entry.Path.Replace("\\/", "/");

            string str = path.Remove(0, path.IndexOf(entry.Name));

            return str;
        }
        
        /// <summary>
        /// Undoes the backslash escapes of LDAP RDN values, one character at a time; e.g. OU=R\,D
        /// becomes OU=R,D.
        /// </summary>
        private string RemoveFolderEscapeChar(string folderName)
        {
            string str;

            // remove escape '\' from folder name
            str = folderName;
            str = str.Replace("\\#", "#");                
            str = str.Replace("\\+", "+");                
            str = str.Replace("\\\"", "\"");               
            str = str.Replace("\\<", "<");                
            str = str.Replace("\\>", ">");                
            str = str.Replace("\\\\", "\\");                 
            str = str.Replace("\\;", ";");                
            str = str.Replace("\\,", ",");                
            str = str.Replace("\\=", "=");                
            str = str.Replace("\\ ", " ");

            return str;                
        }

        /// <summary>
        /// Returns the unescaped RDN without its type prefix: the OU prefix length is cut for
        /// organizational units, the CN prefix length for anything else.
        /// </summary>
        private string GetFolderName(DirectoryEntry entry)
        {
            string fr;
            
            fr = RemoveFolderEscapeChar(entry.Name);

            // If organizationalUnit
            if (entry.SchemaClassName == AdStringDefinition.STR_OU_SCHEMANAME)
            {
                return fr.Remove(0, AdStringDefinition.STR_OU_PREFIX.Length);
            }

            return fr.Remove(0, AdStringDefinition.STR_CN_PREFIX.Length);
        }

        /// <summary>
        /// Folder record: carries the distinguished name, with the string "NULL" as its domain
        /// name.
        /// </summary>
        private ADOuComputerRecord GetFolderRecord(DirectoryEntry entry, Guid parentGUID)
        {
            ADOuComputerRecord record = new ADOuComputerRecord();

            record.guid = entry.Guid.ToString();
            record.parentGuid = parentGUID.ToString();
            record.name = GetFolderName(entry);
            record.type = TYPE_OU_DN;
            record.dn = GetDistinguishedName(entry);
            record.domainName = "NULL";

            return record;
        }

        /// <summary>
        /// Computer record: dn is the string "NULL", and domainName is the NetBIOS name found
        /// through m_dicDomainMap, or empty when the domain is not mapped. The name is the RDN
        /// minus as many leading characters as STR_OU_PREFIX has.
        /// </summary>
        private ADOuComputerRecord GetComputerRecord(DirectoryEntry entry, Guid parentGUID)
        {
            ADOuComputerRecord record = new ADOuComputerRecord();

            record.guid = entry.Guid.ToString();
            record.parentGuid = parentGUID.ToString();
            record.name = entry.Name.Remove(0, AdStringDefinition.STR_OU_PREFIX.Length);
            record.type = TYPE_COMPUTER;
            record.dn = "NULL";
            record.domainName = GetDomainNetBiosNameByDN(GetDistinguishedName(entry));

            return record;
        }

        /// <summary>
        /// Root record for the bound container, parented to m_guidParent and named by m_strADName;
        /// only the three-argument Init builds it.
        /// </summary>
        private ADOuComputerRecord GetRootRecord()
        {
            ADOuComputerRecord record = new ADOuComputerRecord();

            record.guid = m_ADEntryObject.Guid.ToString();
            record.parentGuid = m_guidParent.ToString();
            record.name = m_strADName;
            record.type = TYPE_OU_DN;
            record.dn = "NULL";
            record.domainName = "NULL";

            return record;
        }
        #endregion
    }
}
