// Stands in for System.DirectoryServices.DirectorySearcher, SearchScope, SearchResult,
// SearchResultCollection and the result property collections: an LDAP search from the search
// root's DN with the given filter, scope, PropertiesToLoad and page size (the paged results
// control). A GC:// root without a DN searches every domain of the forest, as a global catalog.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            SearchRoot = searchRoot;
            Filter = "(objectClass=*)";
            PropertiesToLoad = new StringCollection();
            SearchScope = SearchScope.Subtree;
            CacheResults = true;
        }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope)
            : this(searchRoot)
        {
            Filter = filter;
            PropertiesToLoad.AddRange(propertiesToLoad);
            SearchScope = scope;
        }

        public DirectoryEntry SearchRoot { get; set; }
        public string Filter { get; set; }
        public StringCollection PropertiesToLoad { get; private set; }
        public SearchScope SearchScope { get; set; }
        public int PageSize { get; set; }
        public bool CacheResults { get; set; }

        public SearchResultCollection FindAll()
        {
            return new SearchResultCollection(Find(0));
        }

        public SearchResult FindOne()
        {
            List<SearchResult> found = Find(1);
            return found.Count == 0 ? null : found[0];
        }

        List<SearchResult> Find(int sizeLimit)
        {
            string[] attrs = null;
            if (PropertiesToLoad.Count > 0)
            {
                attrs = new string[PropertiesToLoad.Count + 1];
                PropertiesToLoad.CopyTo(attrs, 0);
                attrs[attrs.Length - 1] = "distinguishedName";   // for the result's path
            }
            List<SearchResult> results = new List<SearchResult>();
            // A null SearchRoot throws here. The real searcher searches the current domain
            // instead.
            DirectoryServer server = SearchRoot.Open();
            List<string> bases = new List<string>();
            if (server.Path.IsGC && server.Path.DN.Length == 0)
                foreach (LdapEntry partition in server.Partitions(""))
                    bases.Add(partition.getAttribute("nCName").StringValue);
            else
                bases.Add(server.BaseDN);
            foreach (string baseDN in bases)
            {
                // Every result is read before returning, while the real collection fetches rows as
                // it is enumerated.
                foreach (LdapEntry entry in server.Search(baseDN, (int)SearchScope, Filter, attrs, PageSize, sizeLimit))
                    results.Add(new SearchResult(server.Path.ToPath(DirectoryServer.DN(entry)), DirectoryServer.Values(entry)));
                if (sizeLimit > 0 && results.Count >= sizeLimit)
                    break;
            }
            return results;
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        internal SearchResult(string path, Dictionary<string, List<object>> values)
        {
            Path = path;
            Properties = new ResultPropertyCollection(values);
        }

        public string Path { get; private set; }
        public ResultPropertyCollection Properties { get; private set; }
    }

    public class SearchResultCollection : ReadOnlyCollectionBase, IDisposable
    {
        internal SearchResultCollection(List<SearchResult> results)
        {
            InnerList.AddRange(results);
        }

        public SearchResult this[int index]
        {
            get { return (SearchResult)InnerList[index]; }
        }

        public void Dispose()
        {
        }
    }

    public class ResultPropertyCollection
    {
        readonly Dictionary<string, List<object>> m_values;

        internal ResultPropertyCollection(Dictionary<string, List<object>> values)
        {
            m_values = values;
        }

        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                List<object> values;
                return new ResultPropertyValueCollection(m_values.TryGetValue(name, out values) ? values : new List<object>());
            }
        }

        public bool Contains(string propertyName)
        {
            return m_values.ContainsKey(propertyName);
        }
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(List<object> values)
        {
            InnerList.AddRange(values);
        }

        public object this[int index]
        {
            get { return InnerList[index]; }
        }
    }
}
