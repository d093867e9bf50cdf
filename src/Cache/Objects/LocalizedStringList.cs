/*
 * Stores one text per language code and converts entries to and from client Value objects, with
 * lang as the key and Value1 as the text. Language lookups ignore case by lower-casing both sides
 * during a linear scan. Partial merges keep an existing key's casing, so one language is not
 * stored twice.
 */
using System.Collections.Generic;

using CCServerProxies.Cache.Base;
using CCServerProxies.Content;

namespace CCServerProxies.Cache.Objects
{
	class LocalizedStringList : SimpleListCacheObject<string, string>
	{
		public bool FindIgnoreCase(string key, out string value)
		{
			OnVisit();
			foreach (string caseKey in this.Map.Keys)
			{
				// The first matching key in enumeration order wins; a null key throws here once
				// the map has an entry.
				if (caseKey.ToLower() == key.ToLower())
				{
					value = this.Map[caseKey];
					return true;
				}
			}
			value = null;
			return false;
		}

		#region ToClient

		protected bool InternalToClient(ConvertContext context, string key, string cacheObj, out Value clientObj)
		{
			clientObj = new Value();
			clientObj.lang = key;
			clientObj.Value1 = cacheObj;
			return true;
		}

		#endregion

		#region FromClient

		protected void InternalFromClientFull(ConvertContext context, string key, Value clientObj)
		{
			AddToMap(key, clientObj.Value1);
		}

		protected void InternalFromClientNotFull(ConvertContext context, string key, Value clientObj)
		{
			string cachekey = key;
			foreach (string caseKey in this.Map.Keys)
			{
				// Reusing the stored casing makes an update for "EN-us" overwrite an existing
				// "en-US" entry, while the full merge adds keys exactly as given.
				if (caseKey.ToLower() == key.ToLower())
				{
					cachekey = caseKey;
					break;
				}
			}
			AddToMap(cachekey, clientObj.Value1);
		}

		public static string GetKeyFromClient(Value clientObj)
		{
			return clientObj.lang;
		}
		#endregion

		public bool ToClient(out Value[] objs, bool isFully)
		{
			objs = null;
			// A full list is refused while a refresh is pending or before the list is fully
			// cached; entries with null text are left out.
			if (isFully && this.IsRefreshRequired)
				return false;
			OnVisit();
			if (isFully && !this.IsFullyCached)
				return false;
			List<Value> clientList = new List<Value>(this.Map.Count);
			foreach (KeyValuePair<string, string> kvp in this.Map)
			{
				if (kvp.Value == null)
					continue;
				Value value = new Value();
				value.lang = kvp.Key;
				value.Value1 = kvp.Value;
				clientList.Add(value);
			}
			objs = clientList.ToArray();
			return true;
		}

		public void FromClient(Value[] objs, bool isFully)
		{
			if (isFully)
				FromClient(null, objs, isFully, new DelegateFromClient<Value>(InternalFromClientFull), new DelegateGetKeyFromClient<Value>(GetKeyFromClient));
			else
				FromClient(null, objs, isFully, new DelegateFromClient<Value>(InternalFromClientNotFull), new DelegateGetKeyFromClient<Value>(GetKeyFromClient));
		}

		public bool ToClient(string key, out Value obj)
		{
			OnVisit();
			string value;
			if (FindIgnoreCase(key, out value))
				return InternalToClient(null, key, value, out obj);
			obj = new Value();
			obj.lang = key;
			obj.Value1 = null;
			// A miss returns true only when the list is fully cached, so true with null text means
			// the language is known to be absent.
			return IsFullyCached;
		}

		public void FromClient(string key, Value obj)
		{
			FromClient(null, obj, new DelegateFromClient<Value>(InternalFromClientNotFull), new DelegateGetKeyFromClient<Value>(GetKeyFromClient));
		}
	}
}
