/*
 * Caches a tree of categories in which each Category can hold its own SubCategories list, and
 * every level points at one shared RootCategoryList. Removal, detaching and RecursiveFind fall
 * back to a depth-first search of child subtrees when a key is missing at this level. When
 * GetObject needs a category this level lacks, it first detaches that category from wherever it
 * sits under the root and adds it here. A moved category therefore keeps its cached object and is
 * not held twice. The conversion methods expose the list as TOCCategory or partial Category arrays
 * for a language.
 */
namespace CCServerProxies.Cache.Objects {
    internal class CategoryList : CCServerProxies.Cache.Base.CacheObjectList<Category>, CCServerProxies.Cache.Base.IMultiLanguageObjectCollectionConversion<CCServerProxies.Content.TOCCategory>, CCServerProxies.Cache.Base.IPartialObjectCollectionConversion<CCServerProxies.Content.Category> {
        
        /// <summary>
        /// Root of the whole tree. RootCategoryList sets it to itself in its constructor.
        /// </summary>
        protected RootCategoryList m_rootCategoryList;
        
        [CCServerProxies.Cache.Base.CacheXmlIgnore()]
        public RootCategoryList RootCategoryList {
            get {
                return this.m_rootCategoryList;
            }
            // Pushes the new root into every category held at this level. It marks the list
            // modified even when the value is unchanged.
            set {
                this.m_rootCategoryList = value;
                foreach (var category in this.Map.Values) {
                    category.RootCategoryList = this.m_rootCategoryList;
                }
                this.IsModified = true;
            }
        }
        
        protected override void AddToMap(string key, Category obj) {
            // Every stored category is stamped with this list's root, so objects added later match
            // those updated through the property setter.
            obj.RootCategoryList = this.RootCategoryList;
            base.AddToMap(key, obj);
        }
        
        protected override bool RemoveFromMap(string key) {
            // When the key is not held at this level, each child's SubCategories is tried in turn,
            // stopping at the first that removes it. Those nested calls search further down in the
            // same way.
            if ((base.RemoveFromMap(key) == false)) {
                foreach (var category in this.Map.Values) {
                    if (((category.SubCategories != null) 
                                && category.SubCategories.RemoveFromMap(key))) {
                        return true;
                    }
                }
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Removes and returns the category with this key from this level, or else from the first
        /// child subtree that holds it. Returns null when none does.
        /// </summary>
        protected Category DetachObject(string key) {
            var category = this.Find(key);
            if ((category == null)) {
                foreach (var child in this.Map.Values) {
                    if ((child.SubCategories != null)) {
                        category = child.SubCategories.DetachObject(key);
                        if ((category != null)) {
                            break;
                        }
                    }
                }
            }
            else {
                // Only the level that actually holds the key removes it, so the object is unlinked
                // from its old parent before being returned.
                this.RemoveFromMap(key);
            }
            return category;
        }
        
        /// <summary>
        /// Returns the category for a key at this level and creates one only as a last resort.
        /// Example: if "A" sits under root child "B", RootCategoryList.DetachObject("A") removes it
        /// from B's SubCategories and it is then added here.
        /// </summary>
        protected override Category GetObject(string key) {
            var category = this.Find(key);
            if ((category == null)) {
                // Without a root there is nothing to detach from, so a new object is created.
                if ((this.RootCategoryList != null)) {
                    category = this.RootCategoryList.DetachObject(key);
                }
                if ((category == null)) {
                    category = this.CreateObject(key);
                }
                // Both a detached and a new object go through AddToMap, which resets their
                // RootCategoryList.
                this.AddToMap(key, category);
            }
            return category;
        }
        
        /// <summary>
        /// Uses the same depth-first order as DetachObject but changes nothing. If a key exists in
        /// two subtrees, the match in the child visited first is returned.
        /// </summary>
        public Category RecursiveFind(string key) {
            var category = this.Find(key);
            if ((category == null)) {
                foreach (var child in this.Map.Values) {
                    if ((child.SubCategories != null)) {
                        category = child.SubCategories.RecursiveFind(key);
                        if ((category != null)) {
                            break;
                        }
                    }
                }
            }
            return category;
        }
        
        public bool ToClient(string lang, out CCServerProxies.Content.TOCCategory[] objs, bool isFully) {
            return this.ToClient<Category, CCServerProxies.Content.TOCCategory>(lang, out objs, isFully);
        }
        
        public void FromClient(string lang, CCServerProxies.Content.TOCCategory[] objs, bool isFully) {
            this.FromClient<Category, CCServerProxies.Content.TOCCategory>(lang, objs, new CCServerProxies.Cache.Base.SimpleListCacheObject<string, Category>.DelegateGetKeyFromClient<CCServerProxies.Content.TOCCategory>(Category.GetKeyFromClient), isFully);
        }
        
        public bool ToClient(string lang, byte requestState, out CCServerProxies.Content.Category[] objs, bool isFully) {
            return this.ToClient<Category, CCServerProxies.Content.Category>(lang, requestState, out objs, isFully);
        }
        
        public void FromClient(string lang, CCServerProxies.Content.Category[] objs, byte objState, bool isFully) {
            this.FromClient<Category, CCServerProxies.Content.Category>(lang, objs, objState, new CCServerProxies.Cache.Base.SimpleListCacheObject<string, Category>.DelegateGetKeyFromClient<CCServerProxies.Content.Category>(Category.GetKeyFromClient), isFully);
        }
    }
}
