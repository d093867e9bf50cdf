/*
 * Caches domains in a keyed list and converts them to and from client Domain arrays. Both methods
 * forward to the generic base conversions, with incoming keys taken from Domain.GetKeyFromClient
 * and isFully passed through unchanged.
 */
namespace CCServerProxies.Cache.Objects {
    internal class DomainList : CCServerProxies.Cache.Base.CacheObjectList<Domain>, CCServerProxies.Cache.Base.ISimpleObjectCollectionConversion<CCServerProxies.Content.Domain> {
        
        public bool ToClient(out CCServerProxies.Content.Domain[] objs, bool isFully) {
            return this.ToClient<Domain, CCServerProxies.Content.Domain>(out objs, isFully);
        }
        
        public void FromClient(CCServerProxies.Content.Domain[] objs, bool isFully) {
            this.FromClient<Domain, CCServerProxies.Content.Domain>(objs, new CCServerProxies.Cache.Base.SimpleListCacheObject<string, Domain>.DelegateGetKeyFromClient<CCServerProxies.Content.Domain>(Domain.GetKeyFromClient), isFully);
        }
    }
}
