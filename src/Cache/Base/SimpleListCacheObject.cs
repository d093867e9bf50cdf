/*
 * A dictionary-backed cache object keeps key/value pairs, records by state bits whether the list
 * is partly or fully cached, writes each pair as an Item XML element and converts to and from
 * client arrays through caller-supplied delegates. Changes run between BeginUpdate and EndUpdate
 * and set IsModified only when the map really changes, while reads call OnVisit first. A full
 * FromClient replaces the contents, clears the refresh flag and sets every STAT_ALL bit; only
 * after that can a full ToClient succeed. CacheObjectList stores child cache objects instead,
 * links each to this list as parent and serialization root, and adapts the three conversion
 * interfaces to the generic delegates.
 */
using System;
using System.Collections.Generic;
using CCServerProxies.Cache.Utils;

namespace CCServerProxies.Cache.Base
{
    // Base class for simple list cache objects
    internal class SimpleListCacheObject<TKey, TValue> : CacheObject
    {
        /// <summary>
        /// Empty base passed through to the delegates; subclasses add the language and request
        /// state, and simple conversions pass null.
        /// </summary>
        protected class ConvertContext
        {
        }
        /// <summary>
        /// Stores one client object under its already extracted key, usually by creating or
        /// updating the map entry.
        /// </summary>
        protected delegate void DelegateFromClient<TClientObj>(ConvertContext context, TKey key, TClientObj clientObj);
        protected delegate TKey DelegateGetKeyFromClient<TClientObj>(TClientObj clientObj);
        /// <summary>
        /// Converts one cached entry; returning false means the item could not be served from the
        /// cache.
        /// </summary>
        protected delegate bool DelegateToClient<TClientObj>(ConvertContext context, TKey key, TValue cacheObj, out TClientObj clientObj);

        // State constants
        protected const byte STAT_PARTIAL = 0x01; // Is partially cached

        /// <summary>
        /// Delegates to the keyed constructor with a null key.
        /// </summary>
        public SimpleListCacheObject() : this(null)
        {
        }

        /// <summary>
        /// The only storage. C# runs field initializers before the base constructor, so the map
        /// already exists if the base constructor calls virtual members.
        /// </summary>
        private Dictionary<TKey, TValue> m_map = new Dictionary<TKey, TValue>();

        /// <summary>
        /// The key goes to the base; the parameterless constructor passes null.
        /// </summary>
        public SimpleListCacheObject(string key) : base(key)
        {
        }

        // Key - return default
        [CacheXmlIgnore]
        public override string Key
        {
            // Whatever key was given to the constructor, this override always reports an empty
            // string, and its setter discards assignments.
            get { return String.Empty; }
            protected set { }
        }

        // Status
        [CacheXmlIgnore]
        public bool IsFullyCached
        {
            // Fully cached means every bit of STAT_ALL is set; STAT_PARTIAL alone (0x01) is not
            // enough.
            get { return this.HasState(STAT_ALL); }
        }

        // Add this to the list's state
        protected void AddListState(bool isFully)
        {
            // A full load sets all STAT_ALL bits, which include STAT_PARTIAL; a partial load only adds
            // 0x01 and never clears bits already set.
            if (isFully)
                this.AddState(STAT_ALL);
            else
                this.AddState(STAT_PARTIAL);
        }

        /// <summary>
        /// Writes only if the base agrees and the list is not both fully cached and empty. For
        /// example, a fully loaded list with 0 items is skipped, but a partly cached list with 0
        /// items is still written.
        /// </summary>
        protected override bool NeedWrite()
        {
            if (!base.NeedWrite())
                return false;

            // Do not store fully cached but empty list.
            if (this.IsFullyCached && (m_map.Count == 0))
                return false;

            return true;
        }

        // Handle list data
        [CacheXmlIgnore]
        protected Dictionary<TKey, TValue> Map
        {
            get { return m_map; }
        }

        // List management
        protected virtual void AddToMap(TKey key, TValue obj)
        {
            // Get existing object
            TValue objExisting;
            // Dictionary.TryGetValue throws ArgumentNullException on a null key, so unlike
            // FindInMap this method requires a non-null key.
            bool bExist = this.m_map.TryGetValue(key, out objExisting);

            // Keep an existing null entry when the new object is null or equal to it
            if (bExist && (objExisting == null) && ((obj == null) || obj.Equals(objExisting)))
            {
                // Only an existing null entry is kept as is, which leaves IsModified untouched.
                // For a value-type TValue the null comparisons are always false, so every add
                // replaces the entry and marks the list modified.
                return;
            }

            // Replace object
            this.m_map[key] = obj;
            // Any other add marks the list modified, even when a non-null value equal to the
            // stored one is written again.
            this.IsModified = true;
        }

        protected virtual bool FindInMap(TKey key, out TValue obj)
        {
            // The out value must be set on every path; a missing key leaves it at default.
            obj = default(TValue);

            // Guards the dictionary, whose lookup throws on a null key.
            if (key == null)
                return false;

            return this.m_map.TryGetValue(key, out obj);
        }

        protected virtual bool RemoveFromMap(TKey key)
        {
            // Dictionary.Remove returns false for a missing key, in which case IsModified stays as
            // it was; a null key throws.
            if (this.m_map.Remove(key))
            {
                this.IsModified = true;
                return true;
            }

            return false;
        }

        protected virtual bool ContainsKey(TKey key)
        {
            // No null guard here, so the key must not be null.
            return this.m_map.ContainsKey(key);
        }

        protected virtual void ClearMap()
        {
            // Clearing an already empty map does not mark the list modified.
            if (this.m_map.Count > 0)
            {
                this.m_map.Clear();
                this.IsModified = true;
            }
        }

        /// <summary>
        /// Makes a shallow copy: the keys and values are the same references as in Map, so only
        /// later changes to the dictionary itself are kept apart.
        /// </summary>
        protected Dictionary<TKey, TValue> GetMapClone()
        {
            Dictionary<TKey, TValue> res = new Dictionary<TKey, TValue>();

            foreach (KeyValuePair<TKey, TValue> pair in this.Map)
            {
                // Add cannot hit a duplicate, because the source keys are already unique.
                res.Add(pair.Key, pair.Value);
            }

            return res;
        }

        // Client queries
        public virtual void Clear()
        {
            this.OnVisit();

            // OnVisit comes before the update bracket; ClearMap decides whether anything was
            // really modified.
            this.BeginUpdate();
            this.ClearMap();
            this.EndUpdate();
        }

        public virtual bool Remove(TKey key)
        {
            this.OnVisit();

            this.BeginUpdate();
            bool bRemove = this.RemoveFromMap(key);
            this.EndUpdate();

            return bRemove;
        }

        public virtual bool Find(TKey key, out TValue obj)
        {
            // A null key returns false without counting as a visit, even when a derived FindInMap
            // has no guard of its own.
            if (key == null)
            {
                obj = default(TValue);
                return false;
            }

            this.OnVisit();
            return this.FindInMap(key, out obj);
        }

        public TValue[] ToArray()
        {
            this.OnVisit();

            // The array is a snapshot in dictionary enumeration order; changing it does not change
            // the map.
            TValue[] arr = new TValue[this.Map.Count];
            int i = 0;
            foreach (TValue obj in this.Map.Values)
            {
                arr[i++] = obj;
            }

            return arr;
        }

        // Handle child tags
        protected override void ReadNode(CacheXmlReader reader)
        {
            switch (reader.Name)
            {
                // Only Item child elements carry data; any other tag name is ignored here.
                case "Item":
                    ReadItem(reader);
                    break;

                default:
                    break;
            }
        }

        protected virtual void ReadItem(CacheXmlReader reader)
        {
            // Both attributes are parsed by the key and value types; a Value attribute left out by
            // WriteItem gives whatever FromXMLString returns for a missing value.
            TKey key = (TKey)CacheUtil.FromXMLString(typeof(TKey), reader.GetAttribute("Key"));
            TValue value = (TValue)CacheUtil.FromXMLString(typeof(TValue), reader.GetAttribute("Value"));

            this.AddToMap(key, value);
            // Advances the reader past the Item element once its attributes have been taken.
            reader.Read();
        }

        // Handle attributes
        protected virtual void WriteItem(CacheXmlWriter writer, TKey key, TValue obj)
        {
            writer.WriteAttributeString("Key", CacheUtil.ToXMLString(key));

            // The Value attribute is left out when the value has no text form, so such an item
            // round-trips only through ReadItem's handling of a missing attribute.
            if (CacheUtil.ToXMLString(obj) != null)
            {
                writer.WriteAttributeString("Value", CacheUtil.ToXMLString(obj));
            }
        }

        protected override void WriteObject(CacheXmlWriter writer)
        {
            // Base data is written first, then one Item element per map entry.
            base.WriteObject(writer);

            foreach (KeyValuePair<TKey, TValue> pair in this.Map)
            {
                writer.WriteStartElement("Item");
                this.WriteItem(writer, pair.Key, pair.Value);
                writer.WriteFullEndElement();   // Always write item with full end elements, child items are not supported.
            }
        }

        // Conversion
        protected bool ToClient<TClientObj>(ConvertContext context, bool isFully, DelegateToClient<TClientObj> dgToClient, out TClientObj[] clientObjs)
        {
            // The out array stays null on every failure path, so callers should check the return
            // value first.
            clientObjs = null;

            // Only fully cached
            if (isFully && this.IsRefreshRequired)
                return false;

            this.OnVisit();

            // When full is required, list must be complete in cache.
            if (isFully && !this.IsFullyCached)
                return false;

            List<TClientObj> lClientObj = new List<TClientObj>(this.Map.Count);

            foreach (KeyValuePair<TKey, TValue> pair in this.Map)
            {
                TClientObj clientObj;

                // Example: with three entries and one failing conversion, a partial request
                // returns true with 2 items, while a full request returns false and leaves the
                // array null.
                if (dgToClient(context, pair.Key, pair.Value, out clientObj))
                {
                    lClientObj.Add(clientObj);
                }
                else if (isFully)
                {
                    // On full lists, every item must convert
                    return false;
                }
            }

            // Assigned only here, so a failed full conversion never exposes a partial result.
            clientObjs = lClientObj.ToArray();

            return true;
        }

        /// <summary>
        /// Example of a full call: the map holds A, B and C and the client sends B and D. B is
        /// updated, D is created, and A and C remain in the clone and are removed. A partial call
        /// only adds or updates entries.
        /// </summary>
        protected void FromClient<TClientObj>(ConvertContext context, TClientObj[] clientObjs, bool isFully, DelegateFromClient<TClientObj> dgFromClient, DelegateGetKeyFromClient<TClientObj> dgGetKey)
        {
            this.OnVisit();
            this.BeginUpdate();

            if (isFully)
            {
                // A null or empty array in a full load is treated as an empty list and clears the
                // map.
                if ((clientObjs != null) && (clientObjs.Length > 0))
                {
                    // The clone is taken before any entry is added, so it lists exactly the old
                    // keys; removing keys from it leaves Map intact while it is still in use.
                    Dictionary<TKey, TValue> mapRemove = this.GetMapClone();

                    foreach (TClientObj clientObj in clientObjs)
                    {
                        // The key must not be null: dgFromClient and mapRemove.Remove would hit
                        // the dictionary's null-key exception. A duplicate key is stored twice,
                        // and the second removal is a no-op.
                        TKey key = dgGetKey(clientObj);

                        dgFromClient(context, key, clientObj);
                        mapRemove.Remove(key);
                    }

                    // Remove non-existing cache objects
                    foreach (TKey key in mapRemove.Keys)
                    {
                        // Removing through RemoveFromMap lets derived lists run their own removal
                        // handling.
                        this.RemoveFromMap(key);
                    }
                }
                else
                    this.ClearMap();

                // Mark as no-longer refresh, even if no data is given to the client
                this.IsRefreshRequired = false;
            }
            else if (clientObjs != null)
            {
                // Only add data to cache
                foreach (TClientObj clientObj in clientObjs)
                {
                    TKey key = dgGetKey(clientObj);

                    dgFromClient(context, key, clientObj);
                }
            }

            // Runs for both kinds of load, even when the array was null, so a partial call with no
            // data still marks the list as partly cached.
            this.AddListState(isFully);
            this.EndUpdate();
        }

        /// <summary>
        /// A single lookup ignores the refresh flag and the full-state bits; a missing key returns
        /// false with a default client object.
        /// </summary>
        protected bool ToClient<TClientObj>(ConvertContext context, TKey key, DelegateToClient<TClientObj> dgToClient, out TClientObj clientObj)
        {
            this.OnVisit();

            TValue obj;
            if (this.FindInMap(key, out obj))
            {
                return dgToClient(context, key, obj, out clientObj);
            }

            clientObj = default(TClientObj);
            return false;
        }

        protected void FromClient<TClientObj>(ConvertContext context, TClientObj clientObj, DelegateFromClient<TClientObj> dgFromClient, DelegateGetKeyFromClient<TClientObj> dgGetKey)
        {
            this.OnVisit();

            this.BeginUpdate();
            // A null client object changes nothing in the map, but the list is still marked as
            // partly cached.
            if (clientObj != null)
            {
                TKey key = dgGetKey(clientObj);

                dgFromClient(context, key, clientObj);
            }
            // Storing one item never makes the list complete; only a full array load can set every
            // STAT_ALL bit.
            this.AddListState(false);
            this.EndUpdate();
        }
    }

    /// <summary>
    /// Values are cache objects keyed by string; each one added is linked back to this list and
    /// shares its serialization root.
    /// </summary>
    internal class CacheObjectList<TCacheObj> : SimpleListCacheObject<string,TCacheObj>
        where TCacheObj : CacheObject
    {
        protected class LanguageConvertContext : SimpleListCacheObject<string, TCacheObj>.ConvertContext
        {
            /// <summary>
            /// Read by the multi-language and partial adapters to pick the language for each item.
            /// </summary>
            public string m_lang;

            public LanguageConvertContext(string lang)
            {
                m_lang = lang;
            }
        }

        protected class PartialConvertContext : LanguageConvertContext
        {
            /// <summary>
            /// For ToClient this holds the requested state; FromClient puts the object state in the
            /// same field.
            /// </summary>
            public byte m_requestState;

            public PartialConvertContext(string lang, byte requestState)
                : base(lang)
            {
                m_requestState = requestState;
            }
        }

        protected delegate string GetKeyFromClient<TClientObj>(TClientObj clientObj);

        public CacheObjectList() : this(null)
        {
        }

        public CacheObjectList(string key) : base(key)
        {
        }

        // Refresh
        [CacheXmlIgnore]
        public override bool IsRefreshRequired
        {
            get
            {
                return base.IsRefreshRequired;
            }
            // The flag is copied to every child currently in the map; children loaded later
            // through ReadItem pick it up there.
            set
            {
                base.IsRefreshRequired = value;

                if (this.Map != null)
                {
                    foreach (TCacheObj obj in this.Map.Values)
                    {
                        obj.IsRefreshRequired = value;
                    }
                }
            }
        }

        // List management
        protected override void AddToMap(string key, TCacheObj obj)
        {
            // The base stores the entry first; a null obj then fails at the next line, so every
            // object added here must be non-null.
            base.AddToMap(key, obj);

            // Handle serialization attributes
            obj.SerializationRoot = this.SerializationRoot;
            // Each add, including re-adding the same key, wires the serialization root and parent
            // and then calls OnAdd.
            obj.Parent = this;

            // Management
            obj.OnAdd();
        }

        protected override bool RemoveFromMap(string key)
        {
            // Find
            TCacheObj obj;

            // The object is looked up before removal so OnRemove can still reach it; a null key
            // fails the lookup and never reaches Dictionary.Remove.
            if (FindInMap(key, out obj) && base.RemoveFromMap(key))
            {
                // Management
                if (obj != null)
                {
                    obj.OnRemove();
                }

                return true;
            }

            return false;
        }

        protected override void ClearMap()
        {
            // Management
            foreach (TCacheObj obj in this.Map.Values)
            {
                // Each child is notified before the map is emptied, because the references are
                // gone afterwards.
                obj.OnRemove();
            }

            base.ClearMap();
        }

        public void Add(TCacheObj obj)
        {
            this.BeginUpdate();
            // The object's own Key becomes the map key, and adding one object marks the list only
            // partly cached.
            this.AddToMap(obj.Key, obj);
            this.AddListState(false);
            this.EndUpdate();
        }

        public virtual TCacheObj Find(string key)
        {
            TCacheObj obj;
            // TCacheObj is a class, so a missing or null key yields null.
            base.Find(key, out obj);
            return obj;
        }

        public virtual TCacheObj CreateObject(string key)
        {
            // TCacheObj needs a constructor that accepts the key string; Activator reports a
            // missing one with an exception.
            return (TCacheObj)System.Activator.CreateInstance(typeof(TCacheObj), key);
        }

        protected virtual TCacheObj GetObject(string key)
        {
            TCacheObj obj;

            // Find or create: a missing key gets a new object, added at once, so the FromClient
            // adapters always have a target.
            if (!this.FindInMap(key, out obj))
            {
                obj = this.CreateObject(key);
                this.AddToMap(key, obj);
            }

            return obj;
        }

        // Handle child tags
        protected override void ReadItem(CacheXmlReader reader)
        {
            string key = reader.GetAttribute("Key");

            // Unlike the base, this reads only the Key attribute and then moves the reader into
            // the item's content for the child to read.
            reader.Read();

            TCacheObj obj = this.CreateObject(key);
            // The child is added before ReadXml, so it already has its parent and serialization
            // root while it reads.
            this.AddToMap(key, obj);

            obj.ReadXml(reader);

            // A list loaded while marked for refresh marks each loaded child the same way,
            // matching the setter.
            if (this.IsRefreshRequired)
            {
                obj.IsRefreshRequired = true;
            }
        }

        // Handle attributes
        protected override void WriteItem(CacheXmlWriter writer, string key, TCacheObj obj)
        {
            writer.WriteAttributeString("Key", key);
            // The child writes its own XML inside the Item element, after the key attribute.
            obj.WriteXml(writer);
        }

        // Conversion
        private bool InternalToClientSimple<TConvertibleObj, TClientObj>(ConvertContext context, string key, TCacheObj cacheObj, out TClientObj clientObj)
            where TConvertibleObj : TCacheObj, ISimpleObjectConversion<TClientObj>
        {
            // An item whose concrete type is not TConvertibleObj makes this cast throw
            // InvalidCastException.
            return ((TConvertibleObj)cacheObj).ToClient(out clientObj);
        }

        protected bool ToClient<TConvertibleObj, TClientObj>(out TClientObj[] clientObjs, bool isFully)
            where TConvertibleObj : TCacheObj, ISimpleObjectConversion<TClientObj>
        {
            // Simple conversions need no language or state, so the context is null.
            return base.ToClient<TClientObj>(null, isFully, InternalToClientSimple<TConvertibleObj, TClientObj>, out clientObjs);
        }

        private void InternalFromClientSimple<TConvertibleObj, TClientObj>(ConvertContext context, string key, TClientObj clientObj)
            where TConvertibleObj : TCacheObj, ISimpleObjectConversion<TClientObj>
        {
            ((TConvertibleObj)this.GetObject(key)).FromClient(clientObj);
        }

        protected void FromClient<TConvertibleObj, TClientObj>(TClientObj[] clientObjs, DelegateGetKeyFromClient<TClientObj> dgGetKey, bool isFully)
            where TConvertibleObj : TCacheObj, ISimpleObjectConversion<TClientObj>
        {
            base.FromClient<TClientObj>(null, clientObjs, isFully, InternalFromClientSimple<TConvertibleObj, TClientObj>, dgGetKey);
        }


        private bool InternalToClientMultiLang<TConvertibleObj, TClientObj>(ConvertContext context, string key, TCacheObj cacheObj, out TClientObj clientObj)
            where TConvertibleObj : TCacheObj, IMultiLanguageObjectConversion<TClientObj>
        {
            // This cast holds because both the language and the partial ToClient create a
            // LanguageConvertContext or a subclass of it.
            LanguageConvertContext cont = (LanguageConvertContext)context;
            return ((TConvertibleObj)cacheObj).ToClient(cont.m_lang, out clientObj);
        }

        protected bool ToClient<TConvertibleObj, TClientObj>(string lang, out TClientObj[] clientObjs, bool isFully)
            where TConvertibleObj : TCacheObj, IMultiLanguageObjectConversion<TClientObj>
        {
            return base.ToClient<TClientObj>(new LanguageConvertContext(lang), isFully, InternalToClientMultiLang<TConvertibleObj, TClientObj>, out clientObjs);
        }

        private void InternalFromClientMultiLang<TConvertibleObj, TClientObj>(ConvertContext context, string key, TClientObj clientObj)
            where TConvertibleObj : TCacheObj, IMultiLanguageObjectConversion<TClientObj>
        {
            LanguageConvertContext cont = (LanguageConvertContext)context;
            ((TConvertibleObj)this.GetObject(key)).FromClient(cont.m_lang, clientObj);
        }

        protected void FromClient<TConvertibleObj, TClientObj>(string lang, TClientObj[] clientObjs, DelegateGetKeyFromClient<TClientObj> dgGetKey, bool isFully)
            where TConvertibleObj : TCacheObj, IMultiLanguageObjectConversion<TClientObj>
        {
            base.FromClient<TClientObj>(new LanguageConvertContext(lang), clientObjs, isFully, InternalFromClientMultiLang<TConvertibleObj, TClientObj>, dgGetKey);
        }


        private bool InternalToClientPartial<TConvertibleObj, TClientObj>(ConvertContext context, string key, TCacheObj cacheObj, out TClientObj clientObj)
            where TConvertibleObj : TCacheObj, IPartialObjectConversion<TClientObj>
        {
            PartialConvertContext cont = (PartialConvertContext)context;
            byte dummy;
            // The missing-state bits are discarded, so a list request only sees whether each item
            // converted.
            return ((TConvertibleObj)cacheObj).ToClient(cont.m_lang, cont.m_requestState, out clientObj, out dummy);
        }

        protected bool ToClient<TConvertibleObj, TClientObj>(string lang, byte requestState, out TClientObj[] clientObjs, bool isFully)
            where TConvertibleObj : TCacheObj, IPartialObjectConversion<TClientObj>
        {
            return base.ToClient<TClientObj>(new PartialConvertContext(lang, requestState), isFully, InternalToClientPartial<TConvertibleObj, TClientObj>, out clientObjs);
        }

        private void InternalFromClientPartial<TConvertibleObj, TClientObj>(ConvertContext context, string key, TClientObj clientObj)
            where TConvertibleObj : TCacheObj, IPartialObjectConversion<TClientObj>
        {
            // The objState given to FromClient travels in m_requestState and reaches each item's
            // FromClient as its objState.
            PartialConvertContext cont = (PartialConvertContext)context;
            ((TConvertibleObj)this.GetObject(key)).FromClient(cont.m_lang, clientObj, cont.m_requestState);
        }

        protected void FromClient<TConvertibleObj, TClientObj>(string lang, TClientObj[] clientObjs, byte objState, DelegateGetKeyFromClient<TClientObj> dgGetKey, bool isFully)
            where TConvertibleObj : TCacheObj, IPartialObjectConversion<TClientObj>
        {
            base.FromClient<TClientObj>(new PartialConvertContext(lang, objState), clientObjs, isFully, InternalFromClientPartial<TConvertibleObj, TClientObj>, dgGetKey);
        }
    }
}
