/*
 * Caches category attributes as a map from attribute name to value string, and converts them to
 * and from CategoryAttribute arrays. FromClient passes the incoming array to the generic base
 * conversion, which gets each key from GetKeyFromClient and hands the object to
 * InternalFromClient. ToClient asks the base list to build client objects through
 * InternalToClient.
 */
namespace CCServerProxies.Cache.Objects {
    internal class AttributeList : CCServerProxies.Cache.Base.SimpleListCacheObject<string, string> {
        
        /// <summary>
        /// Builds a new CategoryAttribute from one map entry, with the key as Name and the cached
        /// string as Value. It never rejects an entry, so it always returns true.
        /// </summary>
        protected bool InternalToClient(CCServerProxies.Cache.Base.SimpleListCacheObject<string, string>.ConvertContext context, string key, string cacheObj, out CCServerProxies.Content.CategoryAttribute clientObj) {
            clientObj = new CCServerProxies.Content.CategoryAttribute();
            clientObj.Name = key;
            clientObj.Value = cacheObj;
            return true;
        }
        
        protected void InternalFromClient(CCServerProxies.Cache.Base.SimpleListCacheObject<string, string>.ConvertContext context, string key, CCServerProxies.Content.CategoryAttribute clientObj) {
            string cachedValue;
            // Stores only when the name is new or its value differs. For example, a cached
            // "Color"="Red" that receives "Red" again never reaches AddToMap.
            if ((!this.Find(key, out cachedValue) || (cachedValue != clientObj.Value))) {
                this.AddToMap(key, clientObj.Value);
            }
        }
        
        /// <summary>
        /// The attribute name is the map key, so attributes with the same Name share one entry.
        /// </summary>
        public static string GetKeyFromClient(CCServerProxies.Content.CategoryAttribute clientObj) {
            return clientObj.Name;
        }
        
        public void FromClient(CCServerProxies.Content.CategoryAttribute[] objs) {
            this.FromClient<CCServerProxies.Content.CategoryAttribute>(null, objs, true, new CCServerProxies.Cache.Base.SimpleListCacheObject<string, string>.DelegateFromClient<CCServerProxies.Content.CategoryAttribute>(this.InternalFromClient), new CCServerProxies.Cache.Base.SimpleListCacheObject<string, string>.DelegateGetKeyFromClient<CCServerProxies.Content.CategoryAttribute>(AttributeList.GetKeyFromClient));
        }
        
        public bool ToClient(out CCServerProxies.Content.CategoryAttribute[] objs) {
            return this.ToClient<CCServerProxies.Content.CategoryAttribute>(null, true, new CCServerProxies.Cache.Base.SimpleListCacheObject<string, string>.DelegateToClient<CCServerProxies.Content.CategoryAttribute>(this.InternalToClient), out objs);
        }
    }
}
