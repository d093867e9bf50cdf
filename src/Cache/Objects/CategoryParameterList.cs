/*
 * Caches category parameters and offers two client views: language-specific TOCCategoryParameter
 * arrays, and partial CategoryParameter arrays that also carry a byte state. Each method forwards
 * to the generic base conversion with the matching element types. The FromClient methods supply
 * CategoryParameter.GetKeyFromClient so that incoming objects find their cache keys.
 */
namespace CCServerProxies.Cache.Objects {
    internal class CategoryParameterList : CCServerProxies.Cache.Base.CacheObjectList<CategoryParameter>, CCServerProxies.Cache.Base.IMultiLanguageObjectCollectionConversion<CCServerProxies.Content.TOCCategoryParameter>, CCServerProxies.Cache.Base.IPartialObjectCollectionConversion<CCServerProxies.Content.CategoryParameter> {
        
        public bool ToClient(string lang, out CCServerProxies.Content.TOCCategoryParameter[] objs, bool isFully) {
            return this.ToClient<CategoryParameter, CCServerProxies.Content.TOCCategoryParameter>(lang, out objs, isFully);
        }
        
        public void FromClient(string lang, CCServerProxies.Content.TOCCategoryParameter[] objs, bool isFully) {
            this.FromClient<CategoryParameter, CCServerProxies.Content.TOCCategoryParameter>(lang, objs, new CCServerProxies.Cache.Base.SimpleListCacheObject<string, CategoryParameter>.DelegateGetKeyFromClient<CCServerProxies.Content.TOCCategoryParameter>(CategoryParameter.GetKeyFromClient), isFully);
        }
        
        /// <summary>
        /// requestState and objState are passed to the base list unchanged. This class adds no
        /// handling of its own for partial data.
        /// </summary>
        public bool ToClient(string lang, byte requestState, out CCServerProxies.Content.CategoryParameter[] objs, bool isFully) {
            return this.ToClient<CategoryParameter, CCServerProxies.Content.CategoryParameter>(lang, requestState, out objs, isFully);
        }
        
        public void FromClient(string lang, CCServerProxies.Content.CategoryParameter[] objs, byte objState, bool isFully) {
            this.FromClient<CategoryParameter, CCServerProxies.Content.CategoryParameter>(lang, objs, objState, new CCServerProxies.Cache.Base.SimpleListCacheObject<string, CategoryParameter>.DelegateGetKeyFromClient<CCServerProxies.Content.CategoryParameter>(CategoryParameter.GetKeyFromClient), isFully);
        }
    }
}
