/*
 * Keeps, for each aspect name, the list of index names known for it, and relies on its Parent
 * being a FamilyAspectList. When the parent is fully cached and has no pending refresh, OnVisit
 * rebuilds the whole map from the parent's aspects. Otherwise the map is filled piece by piece
 * from client calls that supply aspect names or one aspect's indexes. A null list means the aspect
 * name is known but its indexes are not, and ToClientAspectNameIndexes reports that as a miss.
 * ReadItem and WriteItem keep this distinction through the HasIndex attribute.
 */
using System.Collections.Generic;

namespace CCServerProxies.Cache.Objects {
    internal class FamilyAspectIndexList : CCServerProxies.Cache.Base.SimpleListCacheObject<string, System.Collections.Generic.List<string>> {
        
        [CCServerProxies.Cache.Base.CacheXmlIgnore()]
        private FamilyAspectList FamilyAspects {
            get {
                return ((FamilyAspectList)(this.Parent));
            }
        }
        
        protected override void OnVisit() {
            // Rebuilds from the parent only when the parent is complete and this list is stale or
            // partial. The early return then skips the base visit.
            if (this.FamilyAspects.IsCached()) {
                if ((this.IsRefreshRequired 
                            || (this.IsFullyCached == false))) {
                    this.FromFamilyAspects(this.FamilyAspects);
                    return;
                }
            }
            base.OnVisit();
        }
        
        protected override void AddToMap(string key, System.Collections.Generic.List<string> obj) {
            // The previous list is captured before the entry is overwritten, so the change check
            // below can compare against it.
            System.Collections.Generic.List<string> currentIndexNames = null;
            this.Map.TryGetValue(key, out currentIndexNames);
            // A null list never replaces an existing entry, but a new name is added with it.
            if (((obj != null) 
                        || (this.Map.ContainsKey(key) == false))) {
                this.Map[key] = obj;
                // While the parent is not fully cached, a change is tracked here: a new name or a
                // previously null list marks the list modified, and a replaced list is compared by
                // content. When the parent is cached, the map is derived from it, so IsModified is
                // cleared.
                if ((this.FamilyAspects.IsCached() == false)) {
                    if ((currentIndexNames == null)) {
                        this.IsModified = true;
                    }
                    else {
                        var areDifferent = false;
                        var objIndexNames = new System.Collections.Generic.List<string>();
                        objIndexNames.AddRange(obj);
                        // Two lists count as equal when they have the same count and every new
                        // name appears in the old list. So ["a","b"] replacing ["b","a"] gives
                        // false, while ["a"] replacing ["a","b"] gives true.
                        if ((objIndexNames.Count == currentIndexNames.Count)) {
                            foreach (var indexName in objIndexNames) {
                                if ((currentIndexNames.Contains(indexName) == false)) {
                                    areDifferent = true;
                                    break;
                                }
                            }
                        }
                        else {
                            areDifferent = true;
                        }
                        this.IsModified = areDifferent;
                    }
                }
                else {
                    this.IsModified = false;
                }
            }
        }
        
        /// <summary>
        /// Replaces the whole map by grouping the parent's FamilyAspect objects by AspectName and
        /// appending each Index in enumeration order. Example: aspects (Color,"1"), (Color,"2") and
        /// (Size,"x") give Color→["1","2"] and Size→["x"].
        /// </summary>
        private void FromFamilyAspects(CCServerProxies.Cache.Objects.FamilyAspectList aspects) {
            this.ClearMap();
            var objs = aspects.ToArray();
            foreach (var fa in objs) {
                if ((fa.AspectName == "FamilyIndex")) {
                    // The FamilyIndex is not real aspect
                    continue;
                }
                System.Collections.Generic.List<string> indexNames;
                if ((this.Map.TryGetValue(fa.AspectName, out indexNames) == false)) {
                    indexNames = new System.Collections.Generic.List<string>();
                    // The list is stored first and then filled through the same reference, so
                    // later Adds land in the map entry.
                    this.AddToMap(fa.AspectName, indexNames);
                }
                indexNames.Add(fa.Index);
            }
            // The rebuild covers every aspect of a complete parent, so it is recorded as a full
            // list state. Refresh and modified flags are cleared.
            this.AddListState(true);
            this.IsRefreshRequired = false;
            this.IsModified = false;
        }
        
        /// <summary>
        /// Returns every aspect name currently keyed, including names whose index list is still
        /// null. It fails while a refresh is pending, or when a full listing is asked for but only
        /// part is cached.
        /// </summary>
        public bool ToClientAspectNames(out string[] objs, bool isFully) {
            this.OnVisit();
            objs = null;
            if ((this.IsRefreshRequired == true)) {
                return false;
            }
            if ((isFully && (this.IsFullyCached == false))) {
                return false;
            }
            objs = new string[this.Map.Count];
            var index = 0;
            foreach (var key in this.Map.Keys) {
                objs[index++] = key;
            }
            return true;
        }
        
        /// <summary>
        /// With isFully, makes the key set match objs: new names are added with a null index list,
        /// existing names keep their lists, and names missing from objs are removed. A null or
        /// empty objs clears the map. Without isFully, only unknown names are added, and nothing is
        /// added while a refresh is pending.
        /// </summary>
        public void FromClientAspectNames(string[] objs, bool isFully) {
            this.OnVisit();
            this.BeginUpdate();
            if (isFully) {
                if (((objs != null) 
                            && (objs.Length > 0))) {
                    // Works on a clone so keys can be struck off while the real map changes, and
                    // whatever remains was absent from objs. Example: map {A,B} with objs [B,C]
                    // adds C, keeps B and then removes A.
                    var thisMap = this.GetMapClone();
                    foreach (var key in objs) {
                        if ((thisMap.Remove(key) == false)) {
                            this.AddToMap(key, null);
                        }
                    }
                    foreach (var key in thisMap.Keys) {
                        this.RemoveFromMap(key);
                    }
                }
                else {
                    this.ClearMap();
                }
                this.IsRefreshRequired = false;
            }
            else {
                if (((this.IsRefreshRequired == false) 
                            && (objs != null))) {
                    foreach (var key in objs) {
                        if ((this.ContainsKey(key) == false)) {
                            this.AddToMap(key, null);
                        }
                    }
                }
            }
            this.AddListState(isFully);
            this.EndUpdate();
        }
        
        /// <summary>
        /// Fails when a refresh is pending, when the aspect is unknown, or when its indexes were
        /// never loaded (a null list). An empty list succeeds and returns an empty array.
        /// </summary>
        public bool ToClientAspectNameIndexes(string aspectName, out string[] objs) {
            this.OnVisit();
            objs = null;
            if ((this.IsRefreshRequired == true)) {
                return false;
            }
            System.Collections.Generic.List<string> indexNames;
            if (((this.FindInMap(aspectName, out indexNames) == false) 
                        || (indexNames == null))) {
                return false;
            }
            objs = new string[indexNames.Count];
            var index = 0;
            foreach (var indexName in indexNames) {
                objs[index++] = indexName;
            }
            return true;
        }
        
        /// <summary>
        /// Stores the given indexes for one aspect and replaces any earlier list. A null or empty
        /// input stores an empty list, which later reads as known but empty rather than unknown.
        /// The call is ignored while a refresh is pending.
        /// </summary>
        public void FromClientAspectNameIndexes(string aspectName, string[] objs) {
            this.OnVisit();
            if ((this.IsRefreshRequired == false)) {
                this.BeginUpdate();
                if (((objs == null) 
                            || (objs.Length == 0))) {
                    this.AddToMap(aspectName, new System.Collections.Generic.List<string>());
                }
                else {
                    var indexNames = new System.Collections.Generic.List<string>();
                    indexNames.AddRange(objs);
                    this.AddToMap(aspectName, indexNames);
                }
                // Only one aspect changed, so a partial list state is recorded.
                this.AddListState(false);
                this.EndUpdate();
            }
        }
        
        /// <summary>
        /// Reads one entry: the Key attribute, an optional HasIndex flag that defaults to false,
        /// then any Item children with Value attributes. Without HasIndex the items are still
        /// consumed but dropped, and the name is stored with a null list.
        /// </summary>
        protected override void ReadItem(CCServerProxies.Cache.Utils.CacheXmlReader reader) {
            var key = ((string)(CCServerProxies.Cache.Utils.CacheUtil.FromXMLString(typeof(string), reader.GetAttribute("Key"))));
            var hasIndex = reader.GetAttribute("HasIndex");
            bool bHasIndex;
            if ((string.IsNullOrEmpty(hasIndex) == false)) {
                bHasIndex = ((bool)(CCServerProxies.Cache.Utils.CacheUtil.FromXMLString(typeof(bool), hasIndex)));
            }
            else {
                bHasIndex = false;
            }
            reader.Read();
            var indexNames = new System.Collections.Generic.List<string>();
            while (reader.IsStartElement("Item")) {
                var indexName = reader.GetAttribute("Value");
                indexNames.Add(indexName);
                reader.ReadStartElement();
                reader.ReadEndElement();
            }
            if (bHasIndex) {
                this.AddToMap(key, indexNames);
            }
            else {
                this.AddToMap(key, null);
            }
        }
        
        protected override void WriteItem(CCServerProxies.Cache.Utils.CacheXmlWriter writer, string key, System.Collections.Generic.List<string> obj) {
            writer.WriteAttributeString("Key", CCServerProxies.Cache.Utils.CacheUtil.ToXMLString(key));
            // HasIndex records whether the list was non-null, so an empty list and a missing list
            // are restored differently.
            var hasIndex = CCServerProxies.Cache.Utils.CacheUtil.ToXMLString((obj != null));
            if (string.IsNullOrEmpty(hasIndex) == false) {
                writer.WriteAttributeString("HasIndex", hasIndex);
            }
            if (((obj != null) 
                        && (obj.Count > 0))) {
                foreach (var indexName in obj) {
                    writer.WriteStartElement("Item");
                    writer.WriteAttributeString("Value", indexName);
                    writer.WriteFullEndElement();
                }
            }
        }
    }
}
