/*
 * Caches families and converts them to two client shapes: language-specific TOCFamily arrays and
 * plain Family arrays. Each method forwards to the generic base conversion with the matching
 * element types and passes isFully through. The FromClient methods give the base the matching
 * Family.GetKeyFromClient overload so that incoming objects of either shape find their cache keys.
 */
namespace CCServerProxies.Cache.Objects {
    internal class FamilyList : CCServerProxies.Cache.Base.CacheObjectList<Family>, CCServerProxies.Cache.Base.IMultiLanguageObjectCollectionConversion<CCServerProxies.Content.TOCFamily>, CCServerProxies.Cache.Base.ISimpleObjectCollectionConversion<CCServerProxies.Content.Family> {
        
        public bool ToClient(string lang, out CCServerProxies.Content.TOCFamily[] objs, bool isFully) {
            return this.ToClient<Family, CCServerProxies.Content.TOCFamily>(lang, out objs, isFully);
        }
        
        public void FromClient(string lang, CCServerProxies.Content.TOCFamily[] objs, bool isFully) {
            this.FromClient<Family, CCServerProxies.Content.TOCFamily>(lang, objs, new CCServerProxies.Cache.Base.SimpleListCacheObject<string, Family>.DelegateGetKeyFromClient<CCServerProxies.Content.TOCFamily>(Family.GetKeyFromClient), isFully);
        }
        
        /// <summary>
        /// The plain Family overloads carry no language, unlike the TOCFamily ones.
        /// </summary>
        public bool ToClient(out CCServerProxies.Content.Family[] objs, bool isFully) {
            return this.ToClient<Family, CCServerProxies.Content.Family>(out objs, isFully);
        }
        
        public void FromClient(CCServerProxies.Content.Family[] objs, bool isFully) {
            this.FromClient<Family, CCServerProxies.Content.Family>(objs, new CCServerProxies.Cache.Base.SimpleListCacheObject<string, Family>.DelegateGetKeyFromClient<CCServerProxies.Content.Family>(Family.GetKeyFromClient), isFully);
        }
    }
}
