/*
 * Caches a list of family Guids and converts them to and from TOCFamilyRef objects through the
 * base class's delegate-driven FromClient and ToClient. Only InternalName travels, and every value
 * added here is Guid.Empty.
 */
using System;

using CCServerProxies.Cache.Base;
using CCServerProxies.Content;

namespace CCServerProxies.Cache.Objects
{
	class FamilyRefs : SimpleListCacheObject<Guid, Guid>
	{
		#region ToClient

		protected bool InternalToClient(ConvertContext context, Guid key, Guid cacheObj, out TOCFamilyRef clientObj)
		{
			clientObj = new TOCFamilyRef();
			clientObj.InternalName = key;
			return true;
		}

		#endregion

		#region FromClient

		protected void InternalFromClient(ConvertContext context, Guid key, TOCFamilyRef clientObj)
		{
			// A family already in the list is not re-added, so repeated refs collapse to one key.
			if (ContainsKey(key) == false)
				AddToMap(key, Guid.Empty);
		}

		public static Guid GetKeyFromClient(TOCFamilyRef clientObj)
		{
			return clientObj.InternalName;
		}

		public void FromClient(TOCFamilyRef[] objs)
		{
			FromClient(null, objs, true, new DelegateFromClient<TOCFamilyRef>(InternalFromClient), new DelegateGetKeyFromClient<TOCFamilyRef>(GetKeyFromClient));
		}
		#endregion

		public bool ToClient(out TOCFamilyRef[] objs)
		{
			return ToClient(null, true, new DelegateToClient<TOCFamilyRef>(InternalToClient), out objs);
		}
	}
}
