/*
 * Caches FamilyAspect objects, each paired with a byte payload, under keys that
 * FamilyAspect.GetPropertyFromKey splits back into aspect name and index. Beside the map it keeps
 * AspectFullMap, which records for each aspect name whether all its entries are known;
 * ToClientByAspectName depends on that flag. An entry with an empty index marks its aspect full
 * when added. The lazily created FamilyAspectIndexList checks this list's IsCached to decide
 * whether to rebuild itself. WriteProperty and ReadProperty persist AspectFullMap by hand and omit
 * the index list once this list is fully cached.
 */
namespace CCServerProxies.Cache.Objects {
    internal class FamilyAspectList : CCServerProxies.Cache.Base.CacheObjectList<FamilyAspect> {
        
        /// <summary>
        /// Maps aspect name to a completeness flag. GetAspectFull treats a name that is not present
        /// as not full.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, bool> m_aspectFullMap = new System.Collections.Generic.Dictionary<string, bool>();
        
        private FamilyAspectIndexList m_aspectIndexList;
        
        protected System.Collections.Generic.Dictionary<string, bool> AspectFullMap {
            get {
                return this.m_aspectFullMap;
            }
        }
        
        public bool GetAspectFull(string aspect) {
            var isFull = false;
            if (this.AspectFullMap.TryGetValue(aspect, out isFull)) {
                return isFull;
            }
            return false;
        }
        
        /// <summary>
        /// Marks the list modified only when the aspect is new or its flag changes, and then stores
        /// the flag. Setting the same value again leaves IsModified unchanged.
        /// </summary>
        public void AddAspectMap(string aspect, bool isFull) {
            bool origFull;
            if ((this.AspectFullMap.TryGetValue(aspect, out origFull) == false)) {
                this.IsModified = true;
            }
            else if ((origFull != isFull)) {
                this.IsModified = true;
            }
            this.AspectFullMap[aspect] = isFull;
        }
        
        protected override bool RemoveFromMap(string key) {
            var removed = base.RemoveFromMap(key);
            if (removed) {
                string aspectName;
                string index;
                CCServerProxies.Cache.Objects.FamilyAspect.GetPropertyFromKey(key, out aspectName, out index);
                // Removing any single entry also drops the flag for its whole aspect.
                // GetAspectFull then reports false for that aspect until AddAspectMap or an
                // index-less entry sets it again.
                if (this.AspectFullMap.Remove(aspectName)) {
                    this.IsModified = true;
                }
            }
            return removed;
        }
        
        protected override void AddToMap(string key, FamilyAspect obj) {
            base.AddToMap(key, obj);
            // An entry whose Index is null or empty marks its aspect full. Adding an entry here
            // never sets a flag to false.
            if (string.IsNullOrEmpty(obj.Index)) {
                this.AspectFullMap[obj.AspectName] = true;
            }
        }
        
        /// <summary>
        /// Builds parallel arrays of client objects and their byte payloads. With isFully, it fails
        /// on a pending refresh, a partial cache, or any entry that cannot convert. Otherwise
        /// failing entries are skipped, so the two arrays stay aligned but may be shorter than the
        /// map.
        /// </summary>
        public bool ToClient(out CCServerProxies.Content.FamilyAspect[] objs, out byte[][] datas, bool isFully) {
            objs = null;
            datas = null;
            // The refresh check runs before OnVisit, so a list already flagged as stale fails
            // without visiting.
            if ((isFully && this.IsRefreshRequired)) {
                return false;
            }
            this.OnVisit();
            if ((isFully && (this.IsFullyCached == false))) {
                return false;
            }
            var objsIn = new System.Collections.Generic.List<CCServerProxies.Content.FamilyAspect>(this.Map.Count);
            var datasIn = new System.Collections.Generic.List<byte[]>(this.Map.Count);
            foreach (var obj in this.Map.Values) {
                CCServerProxies.Content.FamilyAspect objOut;
                byte[] dataOut;
                if ((obj.ToClient(out objOut) 
                            && obj.ToClient(out dataOut))) {
                    objsIn.Add(objOut);
                    datasIn.Add(dataOut);
                }
                else if (isFully) {
                    return false;
                }
            }
            objs = objsIn.ToArray();
            datas = datasIn.ToArray();
            return true;
        }
        
        /// <summary>
        /// Applies client aspects with their payloads, where datas[i] belongs to objs[i]. A payload
        /// is applied only when that index exists in datas, so a shorter datas leaves trailing
        /// objects without payload updates. A null objs returns before any visit or update.
        /// </summary>
        public void FromClient(CCServerProxies.Content.FamilyAspect[] objs, byte[][] datas, bool isFully) {
            if ((objs == null)) {
                return;
            }
            this.OnVisit();
            this.BeginUpdate();
            if (isFully) {
                if (((objs != null) 
                            && (objs.Length > 0))) {
                    var thisMap = this.GetMapClone();
                    // Walks objs from the last element down and strikes each key from the clone,
                    // so the keys that remain are removed afterwards. Example: map {k1,k2} with
                    // objects for k2 and k3 updates k2, obtains k3 through GetObject and removes
                    // k1.
                    for (var i = (objs.Length - 1); (i >= 0); i = (i - 1)) {
                        var key = CCServerProxies.Cache.Objects.FamilyAspect.GetKeyFromClient(objs[i]);
                        var fa = this.GetObject(key);
                        thisMap.Remove(key);
                        fa.FromClient(objs[i]);
                        if ((i < datas.Length)) {
                            fa.FromClient(datas[i]);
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
            else if ((objs != null)) {
                for (var i = (objs.Length - 1); (i >= 0); i = (i - 1)) {
                    var key = CCServerProxies.Cache.Objects.FamilyAspect.GetKeyFromClient(objs[i]);
                    var fa = this.GetObject(key);
                    fa.FromClient(objs[i]);
                    if ((i < datas.Length)) {
                        fa.FromClient(datas[i]);
                    }
                }
            }
            this.AddListState(isFully);
            this.EndUpdate();
        }
        
        /// <summary>
        /// Returns every entry for one aspect name, but only when AspectFullMap marks that aspect
        /// as complete. If any entry fails to convert, both outputs are reset to null and false is
        /// returned instead of a partly filled result.
        /// </summary>
        public bool ToClientByAspectName(string aspectName, out CCServerProxies.Content.FamilyAspect[] objs, out byte[][] datas) {
            objs = null;
            datas = null;
            if ((this.IsRefreshRequired == true)) {
                return false;
            }
            this.OnVisit();
            if ((this.GetAspectFull(aspectName) == false)) {
                return false;
            }
            var objsIn = new System.Collections.Generic.List<CCServerProxies.Cache.Objects.FamilyAspect>();
            foreach (var fa in this.Map.Values) {
                if ((fa.AspectName == aspectName)) {
                    objsIn.Add(fa);
                }
            }
            objs = new CCServerProxies.Content.FamilyAspect[objsIn.Count];
            datas = new byte[objsIn.Count][];
            var index = 0;
            foreach (var fa in objsIn) {
                if (((fa.ToClient(out objs[index]) == false) 
                            || (fa.ToClient(out datas[index]) == false))) {
                    objs = null;
                    datas = null;
                    return false;
                }
                index = (index + 1);
            }
            return true;
        }
        
        /// <summary>
        /// Created on first access through InitializeProperty under its property name.
        /// </summary>
        public FamilyAspectIndexList AspectIndexList {
            get {
                if ((this.m_aspectIndexList == null)) {
                    this.InitializeProperty("AspectIndexList", ref this.m_aspectIndexList);
                }
                return this.m_aspectIndexList;
            }
        }
        
        /// <summary>
        /// OnVisit runs before the flags are read. The result is true only when the list is fully
        /// cached and no refresh is pending.
        /// </summary>
        public bool IsCached() {
            this.OnVisit();
            return (this.IsFullyCached && (this.IsRefreshRequired == false));
        }
        
        protected override void WriteProperty(CCServerProxies.Cache.Utils.CacheXmlWriter writer, CCServerProxies.Cache.Base.CacheObject.CacheObjectProperty property) {
            // If the list is filled, DO NOT write the AspectIndexList
            if (((this.IsFullyCached 
                        && (property.PropertyInfo.Name == "AspectIndexList")) == false)) {
                // AspectFullMap is written as a Property element holding Item children with Aspect
                // and Full attributes, and is skipped when empty. Every other property uses its
                // own default writer.
                if ((property.PropertyInfo.Name == "AspectFullMap")) {
                    if ((this.AspectFullMap.Count > 0)) {
                        writer.WriteStartElement("Property");
                        writer.WriteAttributeString("Name", "AspectFullMap");
                        foreach (var map in this.AspectFullMap) {
                            writer.WriteStartElement("Item");
                            writer.WriteAttributeString("Aspect", CCServerProxies.Cache.Utils.CacheUtil.ToXMLString(map.Key));
                            writer.WriteAttributeString("Full", CCServerProxies.Cache.Utils.CacheUtil.ToXMLString(map.Value));
                            writer.WriteEndElement();
                        }
                        writer.WriteFullEndElement();
                    }
                }
                else {
                    property.WriteProperty(writer, this);
                }
            }
        }
        
        protected override void ReadProperty(CCServerProxies.Cache.Utils.CacheXmlReader reader, CCServerProxies.Cache.Base.CacheObject.CacheObjectProperty property) {
            // Reads the format that WriteProperty produces: it clears the map, then stores one
            // flag for each Item. A missing Full attribute gives null, which Convert.ToBoolean
            // turns into false.
            if ((property.PropertyInfo.Name == "AspectFullMap")) {
                this.AspectFullMap.Clear();
                reader.ReadStartElement();
                while (reader.IsStartElement("Item")) {
                    var aspect = reader.GetAttribute("Aspect");
                    var isFull = reader.GetAttribute("Full");
                    this.AspectFullMap[aspect] = System.Convert.ToBoolean(isFull);
                    // Moves past the current Item to the next sibling Item, and the loop ends when
                    // there is none.
                    reader.ReadToNextSibling("Item");
                }
            }
            else {
                base.ReadProperty(reader, property);
            }
        }
    }
}
