/*
 * Caches a set of category Guids as map keys, and every value added here is Guid.Empty. Client
 * Category arrays are merged in by InternalName, and ToClient returns the key Guids as an array.
 * Both directions hand per-item delegates to the base class's FromClient and ToClient, passing
 * isFull through or defaulting it to true.
 */
using System;

using CCServerProxies.Cache.Base;
using CCServerProxies.Content;

namespace CCServerProxies.Cache.Objects
{
	class CategoryRefs : SimpleListCacheObject<Guid, Guid>
	{
		public void Add(Guid categoryInternalName)
		{
			AddToMap(categoryInternalName, Guid.Empty);
		}

		#region ToClient

		protected bool InternalToClient(ConvertContext context, Guid key, Guid cacheObj, out Guid clientObj)
		{
			clientObj = key;
			return true;
		}

		#endregion

		#region FromClient

		protected void InternalFromClient(ConvertContext context, Guid key, Content.Category clientObj)
		{
			// A key already present is left untouched, so duplicate InternalNames in the input
			// yield one entry.
			if (ContainsKey(key) == false)
				AddToMap(key, Guid.Empty);
		}

		public static Guid GetKeyFromClient(Content.Category clientObj)
		{
			return clientObj.InternalName;
		}

		public void FromClient(Content.Category[] objs)
		{
			FromClient(null, objs, true, new DelegateFromClient<Content.Category>(InternalFromClient), new DelegateGetKeyFromClient<Content.Category>(GetKeyFromClient));
		}
		#endregion

		public bool ToClient(out Guid[] objs)
		{
			return ToClient(null, true, new DelegateToClient<Guid>(InternalToClient), out objs);
		}

		internal bool ToClient(out Guid[] objs, bool isFull)
		{
			return ToClient(null, isFull, new DelegateToClient<Guid>(InternalToClient), out objs);
		}

		internal void FromClient(Content.Category[] objs, bool isFull)
		{
			FromClient(null, objs, isFull, new DelegateFromClient<Content.Category>(InternalFromClient), new DelegateGetKeyFromClient<Content.Category>(GetKeyFromClient));
		}
	}
}
