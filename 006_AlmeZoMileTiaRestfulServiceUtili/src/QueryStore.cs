/*
 * Groups logs under a string key, an IP in the services here. On Update it raises UpdateResult
 * with that key's whole list and a result object, unless the store has been frozen. Services use
 * CountByKey to add one increment per grouped log, and Keys to walk the distinct keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using log4net;
namespace AlmeZo.MileTia.RestfulServiceUtility
{
	public class QueryStore<T>
	{
		public delegate void QueryStoreUpdateResultEventHandler(QueryStore<T> sender,List<T> logs, object result);
		public event QueryStoreUpdateResultEventHandler UpdateResult;

		public Hashtable Store {
			get {
				return this.queryStore_;
			}
		}
		public bool Freezed{
			set{
				lock (this.queryStore_.SyncRoot) {
					this.freezed_ = value;
				}
			}
		}

		private Hashtable queryStore_ = new Hashtable();
		private bool freezed_ = false;

		private static readonly ILog m_log = LogManager.GetLogger(typeof(QueryStore<T>));
		public void Add(string val, T log)
		{
			m_log.DebugFormat("Add: val({0})",val);
			lock (this.queryStore_.SyncRoot) {
				if(!this.queryStore_.ContainsKey(val)){
					this.queryStore_[val] = new List<T>();
				}
				((List<T>)this.queryStore_[val]).Add(log);
			}
		}

		public void Update(string key, object result)
		{
			lock(this.queryStore_)
			{
				if( !freezed_ && queryStore_.ContainsKey(key)){
					// The handler runs while the lock is held, and nothing is raised for a key
					// that was never added.
					UpdateResult(this, (List<T>)this.queryStore_[key], result);
				}
			}
		}

		public int CountByKey(string key)
		{
			lock(this.queryStore_)
			{
				if(queryStore_.ContainsKey(key))
					return ((List<T>)this.queryStore_[key]).Count;
			}
			return 0;
		}
		public string[] Keys
		{
			get{
				lock(this.queryStore_)
				{
					string[] retVal = new string[this.queryStore_.Keys.Count];
					m_log.DebugFormat("Key Count({0})",retVal.Length.ToString());
					// Returns a copied array, so callers may iterate it while the table changes.
					// The order follows the Hashtable, not the order in which keys were added.
					this.queryStore_.Keys.CopyTo(retVal,0);
					if(this.queryStore_.Keys.Count>0)
					{
						m_log.DebugFormat("Key1({0})",retVal[0].ToString());
					}
					return retVal;
				}
			}
		}
	}
}
