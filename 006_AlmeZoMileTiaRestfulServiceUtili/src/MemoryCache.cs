/*
 * Keeps values by string key in memory, each stored as an array of value, insertion time and
 * time-to-live, where a zero time-to-live means no expiry. Keys are also kept in insertion order
 * so that Set can evict the oldest key once the size limit is reached. Get sweeps out every
 * expired entry before it looks up its own key. Both public methods lock the table's SyncRoot.
 */
using System;
using log4net;
using System.Collections;
using System.Collections.Generic;
namespace AlmeZo.MileTia.RestfulServiceUtility
{
	public class MemoryCache
	{
		private Hashtable store_ = new Hashtable();
		private List<string> keys_ = new List<string>();
		private string cacheName_ = null;
		private int cacheSize_ = 1000;

		private static readonly ILog m_log = LogManager.GetLogger(typeof(MemoryCache));
		public MemoryCache (string cacheName)
		{
			this.cacheName_ = cacheName;
		}
		public MemoryCache (string cacheName,int cacheSize)
		{
			this.cacheName_ = cacheName;
			this.cacheSize_ = cacheSize;
		}

		private void shrinkOutdated()
		{
			List<string> outdateList = new List<string>();
			foreach(string key in keys_)
			{
				object[] kv = (object[])this.store_[key];
				DateTime stamp = (DateTime)kv[1];
				TimeSpan ttl = (TimeSpan)kv[2];
				if(ttl == TimeSpan.Zero)
					continue;
				// Both sides are taken as absolute values, so with a TTL of 60 minutes an entry
				// stored 60 or more minutes ago is removed.
				if(Math.Abs((DateTime.Now - stamp).TotalMinutes) >= Math.Abs(ttl.TotalMinutes))
				{
					m_log.DebugFormat("{0} cache expired. Remove Key({1})",this.cacheName_,key.ToString());
					outdateList.Add(key);
				}
			}
			foreach(string key in outdateList)
			{
				this.store_.Remove(key);
				this.keys_.Remove(key);
			}
		}
		private void shrink()
		{
			// Runs before the insert. With cacheSize 2 and keys a and b present, setting c first
			// drops a. Re-setting an existing key also runs this check, and that key keeps its old
			// place in the order.
			if(this.keys_.Count >= this.cacheSize_)
			{
				string key_first = this.keys_[0];
				this.keys_.RemoveAt(0);
				this.store_.Remove(key_first);
			}
		}
		public void Set(string key, object val)
		{
			if(key == string.Empty)
				return;
			lock(this.store_.SyncRoot)
			{
				shrink();//Maximum count 
				this.store_[key] = new object[]{val,DateTime.Now,TimeSpan.Zero};
				if(!this.keys_.Contains(key))
					this.keys_.Add(key);
			}
		}
		public void Set(string key, object val, TimeSpan ttl)
		{
			if(key == string.Empty)
				return;
			lock(this.store_.SyncRoot)
			{
				shrink();//Maximum count 
				this.store_[key] = new object[]{val,DateTime.Now,ttl};
				if(!this.keys_.Contains(key))
					this.keys_.Add(key);
			}
		}
		public object Get(string key)
		{
			if(key == string.Empty)
				return null;
			lock(this.store_.SyncRoot)
			{
				shrinkOutdated();
				if(this.store_.ContainsKey(key))
				{
					object[] kv = (object[])this.store_[key];
					DateTime stamp = (DateTime)kv[1];
					TimeSpan ttl = (TimeSpan)kv[2];
					if( ttl == TimeSpan.Zero )
						return kv[0];
					TimeSpan delta = DateTime.Now - stamp;
					if(Math.Abs(delta.TotalMinutes) >= Math.Abs(ttl.TotalMinutes))
					{
						m_log.DebugFormat("{0} cache expired. Remove Key({1})",this.cacheName_,key.ToString());
						this.store_.Remove(key);
						this.keys_.Remove(key);
						return null;
					}
					return kv[0];
				}
			}
			return null;
		}
	}
}
