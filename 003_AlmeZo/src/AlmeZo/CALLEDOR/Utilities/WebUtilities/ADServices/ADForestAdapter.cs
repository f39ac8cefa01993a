/*
 * Expands one AD connection record (SERVERURL, USERNAME, PASSWORD) into one record per domain name
 * reachable from it. These names are the domains of its forest, plus the trust targets of that
 * forest and the domains of their forests. GetAllServersInForest asks GetAllDomainNamesGenerically
 * for names. That method uses GetAllDomainsGenerically, which tries four lookups in turn and keeps
 * the first non-null result. Only the first lookup records trusts into m_trusts, and the trust
 * loop rewrites m_path before each further lookup. So an instance's state changes during a call,
 * and the final m_path is the last trust target tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.ActiveDirectory;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    public class ADForestAdapter
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(ADForestAdapter));

        private string m_path = string.Empty;
        private string m_username = string.Empty;
        private string m_password = string.Empty;
        /// <summary>
        /// Set only by lookups run with isRecordTrust true, so it holds the trusts of the
        /// configured server's forest.
        /// </summary>
        private TrustRelationshipInformationCollection m_trusts;

        /// <summary>
        /// Missing keys become empty strings; an empty username or password is later left out of
        /// every output record.
        /// </summary>
        public ADForestAdapter(Dictionary<string, string> adRec)
        {
            m_path = adRec.ContainsKey("SERVERURL") ? adRec["SERVERURL"] : string.Empty;
            m_username = adRec.ContainsKey("USERNAME") ? adRec["USERNAME"] : string.Empty;
            m_password = adRec.ContainsKey("PASSWORD") ? adRec["PASSWORD"] : string.Empty;
        }
                
        /// <summary>
        /// Always returns at least one record: one per unique domain name, or the configured path
        /// alone when none were found.
        /// </summary>
        public List<Dictionary<string, string>> GetAllServersInForest()
        {
            List<Dictionary<string, string>> records = new List<Dictionary<string, string>>();
            List<string> allDomainNames = GetAllDomainNamesGenerically();
            
            if (allDomainNames.Count > 0)
            {
                foreach (string domainName in allDomainNames)
                {
                    records.Add(GetAdRecord(domainName));
                }
            }
            else
            {
                // m_path still holds the configured value here, because it is only reassigned
                // after a trust name has been added to the list.
                records.Add(GetAdRecord(m_path));
            }

            return records;
        }

        /// <summary>
        /// Uses the same keys the constructor reads, so each output record can be passed to a new
        /// ADForestAdapter.
        /// </summary>
        private Dictionary<string, string> GetAdRecord(string path)
        {
            Dictionary<string, string> adRec = new Dictionary<string, string>();
            adRec.Add("SERVERURL", path);
            if (m_username != string.Empty)
            {
                adRec.Add("USERNAME", m_username);
            }
            if (m_password != string.Empty)
            {
                adRec.Add("PASSWORD", m_password);
            }
            return adRec;
        }

        /// <summary>
        /// Names are kept unique with List.Contains, which compares case-sensitively, so names
        /// differing only in case are both kept.
        /// </summary>
        private List<string> GetAllDomainNamesGenerically()
        {
            List<string> allDomainNames = new List<string>();
            try
            {
                // If every lookup fails this is null; the loop below then throws, and the catch
                // returns an empty list.
                DomainCollection allDomainsGenerically = GetAllDomainsGenerically(true);

                foreach (Domain eachDomain in allDomainsGenerically)
                {
                    if (!allDomainNames.Contains(eachDomain.Name))
                    {
                        allDomainNames.Add(eachDomain.Name);
                    }
                }

                foreach (TrustRelationshipInformation trust in m_trusts)
                {
                    if (!allDomainNames.Contains(trust.TargetName))
                    {
                        allDomainNames.Add(trust.TargetName);
                        // The lookup passes false, so m_trusts keeps the original forest's trusts;
                        // trusts of the trusted forests are not followed further.
                        m_path = trust.TargetName;
                        DomainCollection allDomainsFromTrust = GetAllDomainsGenerically(false);
                        // A trust target that cannot be resolved keeps its own name in the list
                        // but contributes no further domains.
                        if (allDomainsFromTrust == null)
                        {
                            continue;
                        }
                        foreach (Domain eachDomain in allDomainsFromTrust)
                        {
                            if (!allDomainNames.Contains(eachDomain.Name))
                            {
                                allDomainNames.Add(eachDomain.Name);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                m_log.DebugFormat("__AD__:  Get domain names failed");
            }

            return allDomainNames;
        }

        /// <summary>
        /// Tries, in order: domain then forest by name, m_path as a forest, m_path as a directory
        /// server, and m_path as a domain walked up to its root. Each attempt returns null on
        /// failure, so the result is null only when all four fail.
        /// </summary>
        private DomainCollection GetAllDomainsGenerically(bool isRecordTrust)
        {
            DomainCollection allDomains = null;

            m_log.Warn("__AD__: Try to get all domains by domain and forest");
            allDomains = GetAllDomainsByDomainAndForest(isRecordTrust);

            if (allDomains == null)
            {
                m_log.WarnFormat("__AD__: Try to get all domains by forest, DirectoryContextType: {0}", DirectoryContextType.Forest);
                allDomains = GetAllDomainsByForest(DirectoryContextType.Forest, isRecordTrust);
            }

            if (allDomains == null)
            {
                m_log.WarnFormat("__AD__: Try to get all domains by forest, DirectoryContextType: {0}", DirectoryContextType.DirectoryServer);
                allDomains = GetAllDomainsByForest(DirectoryContextType.DirectoryServer, isRecordTrust);
            }

            if (allDomains == null)
            {
                m_log.WarnFormat("__AD__: Try to get all domains by one domain, DirectoryContextType: {0}", DirectoryContextType.Domain);
                allDomains = GetAllDomainsByOneDomain(DirectoryContextType.Domain, isRecordTrust);
            }

            if (allDomains != null)
            {
                m_log.WarnFormat("__AD__: Domain count in forest: {0}", allDomains.Count);
            }

            return allDomains;
        }

        /// <summary>
        /// Resolves m_path as a domain first, then opens its forest by the forest name that domain
        /// reports, using the same credentials.
        /// </summary>
        private DomainCollection GetAllDomainsByDomainAndForest(bool isRecordTrust)
        {
            try
            {
                Domain domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, m_path, m_username, m_password));
                Forest forest = Forest.GetForest(new DirectoryContext(DirectoryContextType.Forest, domain.Forest.Name, m_username, m_password));
                if (isRecordTrust)
                {
                    m_trusts = forest.GetAllTrustRelationships();
                }

                m_log.Debug("__AD__: Get domains by domain and forest succeeded");
                return forest.Domains;
            }
            catch (Exception ex)
            {
                m_log.DebugFormat("__AD__: Get domains by domain and forest failed, ex: {0}", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// The type decides whether m_path is read as a forest name or as a specific directory
        /// server.
        /// </summary>
        private DomainCollection GetAllDomainsByForest(DirectoryContextType type, bool isRecordTrust)
        {
            try
            {
                Forest forest = Forest.GetForest(new DirectoryContext(type, m_path, m_username, m_password));
                if (isRecordTrust)
                {
                    m_trusts = forest.GetAllTrustRelationships();
                }
                
                DomainCollection allDomains = forest.Domains;
                m_log.DebugFormat("__AD__: Get domains by forest succeeded, type: {0}", type.ToString());
                return allDomains;
            }
            catch (Exception ex)
            {
                m_log.DebugFormat("__AD__: Get domains by forest failed, type: {0}, ex: {1}", type.ToString(), ex.ToString());
                return null;
            }
        }

        private DomainCollection GetAllDomainsByOneDomain(DirectoryContextType type, bool isRecordTrust)
        {
            try
            {
                Domain domain = Domain.GetDomain(new DirectoryContext(type, m_path, m_username, m_password));
                // Walks up to the root domain before reading its forest; a domain with no parent
                // is used as is.
                while(domain.Parent != null)
                {
                    domain = domain.Parent;
                }
                if (isRecordTrust)
                {
                    m_trusts = domain.Forest.GetAllTrustRelationships();
                }

                DomainCollection allDomains = domain.Forest.Domains;
                m_log.DebugFormat("__AD__: Get domains by one specific domain succeeded, type: {0}", type.ToString());
                return allDomains;
            }
            catch (Exception ex)
            {
                m_log.DebugFormat("__AD__: Get domains by one specific domain failed, type: {0}, ex: {1}", type.ToString(), ex.ToString());
                return null;
            }
        }
    }
}
