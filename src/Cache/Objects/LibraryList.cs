/*
 * Caches libraries under a key that also serves as the directory for the list's serialization
 * file. It converts them to and from three client shapes: TOCLibrary, LibraryInfo and
 * KnowledgeLibrary arrays. Each shape is forwarded to the generic base conversion, with the
 * matching Library.GetKeyFromClient overload supplying keys. Libraries can also be looked up by
 * Guid or numeric Id through a linear scan of the map. A TocCacheList is created on first access
 * and carries its own file path attribute.
 */
namespace CCServerProxies.Cache.Objects {
    internal class LibraryList : CCServerProxies.Cache.Base.CacheObjectList<Library>, CCServerProxies.Cache.Base.ISimpleObjectCollectionConversion<CCServerProxies.Content.TOCLibrary>, CCServerProxies.Cache.Base.ISimpleObjectCollectionConversion<CCServerProxies.Content.LibraryInfo>, CCServerProxies.Cache.Base.ISimpleObjectCollectionConversion<CCServerProxies.KnowledgeLibrary.KnowledgeLibrary> {
        
        private TocCacheList m_tocCacheList;
        
        public LibraryList(string key) : 
                base(key) {
            // The key is used as a directory, and the list's file is the LIBRARYLIST name inside
            // it.
            this.SerializationFileRaw = System.IO.Path.Combine(key, CCServerProxies.Cache.Utils.CacheUtil.LIBRARYLIST);
        }
        
        public bool ToClient(out CCServerProxies.Content.TOCLibrary[] objs, bool isFully) {
            return this.ToClient<Library, CCServerProxies.Content.TOCLibrary>(out objs, isFully);
        }
        
        public void FromClient(CCServerProxies.Content.TOCLibrary[] objs, bool isFully) {
            this.FromClient<Library, CCServerProxies.Content.TOCLibrary>(objs, new CCServerProxies.Cache.Base.SimpleListCacheObject<string, Library>.DelegateGetKeyFromClient<CCServerProxies.Content.TOCLibrary>(Library.GetKeyFromClient), isFully);
        }
        
        public bool ToClient(out CCServerProxies.Content.LibraryInfo[] objs, bool isFully) {
            return this.ToClient<Library, CCServerProxies.Content.LibraryInfo>(out objs, isFully);
        }
        
        public void FromClient(CCServerProxies.Content.LibraryInfo[] objs, bool isFully) {
            this.FromClient<Library, CCServerProxies.Content.LibraryInfo>(objs, new CCServerProxies.Cache.Base.SimpleListCacheObject<string, Library>.DelegateGetKeyFromClient<CCServerProxies.Content.LibraryInfo>(Library.GetKeyFromClient), isFully);
        }
        
        public bool ToClient(out CCServerProxies.KnowledgeLibrary.KnowledgeLibrary[] objs, bool isFully) {
            return this.ToClient<Library, CCServerProxies.KnowledgeLibrary.KnowledgeLibrary>(out objs, isFully);
        }
        
        public void FromClient(CCServerProxies.KnowledgeLibrary.KnowledgeLibrary[] objs, bool isFully) {
            this.FromClient<Library, CCServerProxies.KnowledgeLibrary.KnowledgeLibrary>(objs, new CCServerProxies.Cache.Base.SimpleListCacheObject<string, Library>.DelegateGetKeyFromClient<CCServerProxies.KnowledgeLibrary.KnowledgeLibrary>(Library.GetKeyFromClient), isFully);
        }
        
        /// <summary>
        /// After OnVisit, scans every library and compares InternalName with the Guid. The first
        /// match wins, null is returned when nothing matches, and the cost grows with the size of
        /// the list.
        /// </summary>
        public Library FindLibraryByGuid(System.Guid libId) {
            this.OnVisit();
            foreach (var library in this.Map.Values) {
                if ((library.InternalName == libId)) {
                    return library;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Uses the same scan as FindLibraryByGuid but matches the numeric Id, and returns null for
        /// an unknown Id.
        /// </summary>
        public Library FindLibraryById(long libId) {
            this.OnVisit();
            foreach (var library in this.Map.Values) {
                if ((library.Id == libId)) {
                    return library;
                }
            }
            return null;
        }
        
        /// <summary>
        /// The attribute assigns the TOC cache the TOCCACHEFILE path, and the object itself is
        /// created only on first access.
        /// </summary>
        [CCServerProxies.Cache.Base.CacheXmlFullPath(CCServerProxies.Cache.Utils.CacheUtil.TOCCACHEFILE)]
        public TocCacheList TocCache {
            get {
                if ((this.m_tocCacheList == null)) {
                    this.InitializeProperty("TocCache", ref this.m_tocCacheList);
                }
                return this.m_tocCacheList;
            }
        }
    }
}
