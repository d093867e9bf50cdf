/*
 * Holds category icons in a keyed cache list and converts them to and from client CategoryIcon
 * arrays. Both methods forward to the generic base conversions, with incoming keys taken from the
 * cache-side CategoryIcon.GetKeyFromClient and isFully passed through unchanged.
 */
namespace CCServerProxies.Cache.Objects {
    internal class CategoryIconList : CCServerProxies.Cache.Base.CacheObjectList<CategoryIcon>, CCServerProxies.Cache.Base.ISimpleObjectCollectionConversion<CCServerProxies.Content.CategoryIcon> {
        
        public bool ToClient(out CCServerProxies.Content.CategoryIcon[] objs, bool isFully) {
            return this.ToClient<CategoryIcon, CCServerProxies.Content.CategoryIcon>(out objs, isFully);
        }
        
        public void FromClient(CCServerProxies.Content.CategoryIcon[] objs, bool isFully) {
            this.FromClient<CategoryIcon, CCServerProxies.Content.CategoryIcon>(objs, new CCServerProxies.Cache.Base.SimpleListCacheObject<string, CategoryIcon>.DelegateGetKeyFromClient<CCServerProxies.Content.CategoryIcon>(CategoryIcon.GetKeyFromClient), isFully);
        }
    }
}
