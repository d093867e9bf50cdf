/*
 * Persists a tree of cache objects as XML files, finding what to save by reflecting once over each
 * concrete type's properties and caching the result per type. An object either owns a file as its
 * own serialization root or is an internal child written inside its root's file, sharing the
 * root's path, loaded flag and modified flag; reads, writes and update batches called on a child
 * are forwarded to that root. Child objects marked with a full-path attribute are external, keep
 * their own file and are written after the parent. Loading is lazy through OnVisit; saving happens
 * on WriteXml or when the outermost EndUpdate closes a batch with changes pending.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using CCServerProxies.Cache.Utils;
namespace CCServerProxies.Cache.Base
{
    abstract class CacheObject
    {
        /// <summary>
        /// Shared by every instance, so reflection over a given type runs once and later PropsInfo
        /// lookups hit the dictionary.
        /// </summary>
        private static CacheObjectTypesInfo m_typesInfo = new CacheObjectTypesInfo();

        /// <summary>
        /// Couples a reflected property with its storage kind; the subclasses decide how the value
        /// is read from and written to XML.
        /// </summary>
        protected abstract class CacheObjectProperty
        {
            public enum PropertyType
            {
                eSimple,            // a property with simple type
                eInternalObject,    // a property with cacheobject type that stores in internal file
                eExternalObject,    // a property with cacheobject type that stores in external file
            }

            private PropertyType m_type;
            public PropertyType Type
            {
                get
                {
                    return this.m_type;
                }
            }
            private PropertyInfo m_propertyInfo;
            public PropertyInfo PropertyInfo
            {
                get
                {
                    return this.m_propertyInfo;
                }
            }

            public CacheObjectProperty(PropertyType type, PropertyInfo info)
            {
                this.m_type = type;
                this.m_propertyInfo = info;
            }

            public object GetValue(object obj)
            {
                return this.PropertyInfo.GetValue(obj, null);
            }

            /// <summary>
            /// Read-only properties are skipped silently, so a value read from the file is dropped
            /// for them instead of raising an error.
            /// </summary>
            public void SetValue(object obj, object value)
            {
                if (this.PropertyInfo.CanWrite)
                {
                    this.PropertyInfo.SetValue(obj, value, null);
                }
            }

            public abstract void ReadProperty(CacheXmlReader reader, CacheObject obj);
            public abstract void WriteProperty(CacheXmlWriter writer, CacheObject obj);
        }

        /// <summary>
        /// Stores a property whose type is not a CacheObject as a Value attribute, converted
        /// through CacheUtil's XML string conversion.
        /// </summary>
        private class SimpleCacheObjectProperty : CacheObjectProperty
        {
            public SimpleCacheObjectProperty(PropertyInfo info)
                : base(PropertyType.eSimple, info)
            {
            }

            public override void ReadProperty(CacheXmlReader reader, CacheObject obj)
            {
                object value;
                string valueString = reader.GetAttribute("Value");
                value = CacheUtil.FromXMLString(this.PropertyInfo.PropertyType, valueString);
                this.SetValue(obj, value);
                // Moves from the Property start tag onto its end tag; ReadObject then calls Read
                // once more to leave the element, which is why the writer below emits a full end
                // element rather than a self-closing tag.
                reader.Read();
            }

            public override void WriteProperty(CacheXmlWriter writer, CacheObject obj)
            {
                string value = CacheUtil.ToXMLString(this.GetValue(obj));
                // Values that convert to null or an empty string are not written at all, so on
                // reading the property keeps whatever value it already had.
                if (!string.IsNullOrEmpty(value))
                {
                    writer.WriteStartElement("Property");
                    writer.WriteAttributeString("Name", this.PropertyInfo.Name);
                    writer.WriteAttributeString("Value", value);
                    writer.WriteFullEndElement();
                }
            }
        }

        /// <summary>
        /// Stores a CacheObject property as a nested Object element inside the owner's own file.
        /// </summary>
        private class InternalCacheObjectProperty : CacheObjectProperty
        {
            public InternalCacheObjectProperty(PropertyInfo info)
                : base(PropertyType.eInternalObject, info)
            {
            }

            public override void ReadProperty(CacheXmlReader reader, CacheObject obj)
            {
                bool isNew = false;
                CacheObject value = (CacheObject)this.GetValue(obj);
                if (value == null)
                {
                    isNew = true;
                    // A missing child is created through its parameterless constructor; this new
                    // instance is its own serialization root and gets no Parent here.
                    value = (CacheObject)Activator.CreateInstance(this.PropertyInfo.PropertyType);
                }

                // Steps from the Property start tag onto the nested Object element that ReadXml
                // expects to find.
                reader.Read();
                value.ReadXml(reader);

                // A child is kept only when it has something to write: a fresh instance with
                // nothing in it is discarded, and an existing one that read back with nothing to
                // write is cleared to null.
                if (isNew)
                {
                    if (value.NeedWrite())
                    {
                        this.SetValue(obj, value);
                    }
                }
                else
                {
                    if (!value.NeedWrite())
                    {
                        this.SetValue(obj, null);
                    }
                }
            }

            public override void WriteProperty(CacheXmlWriter writer, CacheObject obj)
            {
                CacheObject value = (CacheObject)this.GetValue(obj);
                if (value != null)
                {
                    if (value.NeedWrite())
                    {
                        writer.WriteStartElement("Property");
                        writer.WriteAttributeString("Name", this.PropertyInfo.Name);
                        value.WriteXml(writer);
                        writer.WriteFullEndElement();
                    }
                    else
                    {
                        // A child with nothing to write gets no element, but WriteXml(null) still
                        // runs its external-property loop, so its own externally stored children
                        // are saved.
                        value.WriteXml(null);
                    }
                }
            }
        }

        /// <summary>
        /// Stores a CacheObject property in its own file, located through the path given by its
        /// full-path attribute; nothing about it is written into the owner's file.
        /// </summary>
        private class ExternalCacheObjectProperty : CacheObjectProperty
        {
            string m_serializationPath;
            public string SerializationPath
            {
                get
                {
                    return this.m_serializationPath;
                }
                set
                {
                    this.m_serializationPath = value;
                }
            }

            public ExternalCacheObjectProperty(PropertyInfo info, string path)
                : base(PropertyType.eExternalObject, info)
            {
                this.m_serializationPath = path;
            }

            public override void ReadProperty(CacheXmlReader reader, CacheObject obj)
            {
                CacheObject value = (CacheObject)this.GetValue(obj);
                reader.Read();
                // Reads the child from its own file rather than from the owner's stream; the
                // owner's reader is only advanced past the start tag.
                value.ReadXml(null);
            }

            /// <summary>
            /// The owner's writer is ignored; the child opens and writes its own file when its own
            /// modified flag and write check allow.
            /// </summary>
            public override void WriteProperty(CacheXmlWriter writer, CacheObject obj)
            {
                CacheObject value = (CacheObject)this.GetValue(obj);
                if (value != null)
                {
                    value.WriteXml(null);
                }
            }
        }

        /// <summary>
        /// Holds one type's reflected properties split by where they are stored, plus a name index
        /// across both lists.
        /// </summary>
        protected class CacheObjectPropsInfo
        {
            CacheObjectProperty[] m_internalProps;
            public CacheObjectProperty[] InternalProperties
            {
                get
                {
                    return this.m_internalProps;
                }
            }
            CacheObjectProperty[] m_externalProps;
            public CacheObjectProperty[] ExternalProperties
            {
                get
                {
                    return this.m_externalProps;
                }
            }

            public Dictionary<string, CacheObjectProperty>.ValueCollection AllProperties
            {
                get
                {
                    return this.m_propertyMap.Values;
                }
            }
            
            /// <summary>
            /// Keyed by the C# property name, which is also the Name attribute written on each
            /// Property element.
            /// </summary>
            private Dictionary<string, CacheObjectProperty> m_propertyMap = new Dictionary<string, CacheObjectProperty>();

            /// <summary>
            /// Names must be unique across both lists, because Dictionary.Add throws on a repeated
            /// key.
            /// </summary>
            public CacheObjectPropsInfo(CacheObjectProperty[] internalProps, CacheObjectProperty[] externalProps)
            {
                this.m_internalProps = internalProps;
                this.m_externalProps = externalProps;

                foreach (var prop in this.m_internalProps)
                {
                    this.m_propertyMap.Add(prop.PropertyInfo.Name, prop);
                }
                foreach (var prop in this.m_externalProps)
                {
                    this.m_propertyMap.Add(prop.PropertyInfo.Name, prop);
                }
            }

            /// <summary>
            /// Returns null for an unknown name; ReadObject uses that to skip Property elements and
            /// InitializeProperty to leave a child only parented.
            /// </summary>
            public CacheObjectProperty FindProperty(string propertyName)
            {
                CacheObjectProperty result = null;
                this.m_propertyMap.TryGetValue(propertyName, out result);
                return result;
            }
        }

        /// <summary>
        /// Builds and caches property metadata per runtime type for the static table above.
        /// </summary>
        private class CacheObjectTypesInfo
        {
            public CacheObjectPropsInfo GetPropsInfo(Type type)
            {
                CacheObjectPropsInfo result = null;
                // Only successful builds are cached, so a type that is not a CacheObject subclass
                // is checked again and returns null on every call.
                if (!this.m_typePropsMap.TryGetValue(type, out result))
                {
                    result = BuildProperties(type);
                    if (result != null)
                    {
                        this.m_typePropsMap.Add(type, result);
                    }
                }
                return result;
            }

            private CacheObjectPropsInfo BuildProperties(Type type)
            {
                if (!type.IsSubclassOf(typeof(CacheObject)))
                {
                    return null;
                }

                List<CacheObjectProperty> internals = new List<CacheObjectProperty>();
                List<CacheObjectProperty> externals = new List<CacheObjectProperty>();

                // Non-public instance properties are included, so protected and private properties
                // are saved too unless marked to be ignored.
                PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (var prop in properties)
                {
                    // Properties carrying the ignore attribute are left out entirely, which keeps
                    // Parent, SerializationRoot and the other bookkeeping properties declared in
                    // this class out of the file.
                    CacheXmlIgnoreAttribute[] attributesIgnore = (CacheXmlIgnoreAttribute[])prop.GetCustomAttributes(typeof(CacheXmlIgnoreAttribute), true);
                    if (attributesIgnore.Length == 0)
                    {
                        // Any type that is not a CacheObject subclass counts as simple, so its
                        // value is stored only through the CacheUtil string conversion.
                        if (!prop.PropertyType.IsSubclassOf(typeof(CacheObject)))
                        {
                            internals.Add(new SimpleCacheObjectProperty(prop));
                        }
                        else
                        {
                            CacheXmlFullPathAttribute[] attributes = (CacheXmlFullPathAttribute[])prop.GetCustomAttributes(typeof(CacheXmlFullPathAttribute), true);
                            // The first full-path attribute's Path becomes the external child's
                            // raw file path, whose @Key is later resolved against the owner's Key.
                            if (attributes.Length != 0)
                            {
                                externals.Add(new ExternalCacheObjectProperty(prop, attributes[0].Path));
                            }
                            else
                            {
                                internals.Add(new InternalCacheObjectProperty(prop));
                            }
                        }
                    }
                }

                return new CacheObjectPropsInfo(internals.ToArray(), externals.ToArray());
            }

            private Dictionary<Type, CacheObjectPropsInfo> m_typePropsMap = new Dictionary<Type, CacheObjectPropsInfo>();
        }

        /// <summary>
        /// Set by InitializeProperty; GetSerializationFilePath uses it to find the folder and key
        /// against which an own-file child's path is resolved.
        /// </summary>
        private CacheObject m_parent = null;

        [CacheXmlIgnoreAttribute]
        public CacheObject Parent
        {
            get
            {
                return this.m_parent;
            }
            set
            {
                this.m_parent = value;
            }
        }

        /// <summary>
        /// State is a bit mask; STAT_ALL is assumed when a file carries no State attribute, and
        /// STAT_NONE with no writable internal children makes NeedWrite false.
        /// </summary>
        public const byte STAT_NONE = 0;
        public const byte STAT_ALL = 255;
        protected byte m_state;

        bool m_isLoaded = false;
        CacheObject m_serializationRoot;
        bool m_isModified;
        /// <summary>
        /// Nesting depth of BeginUpdate calls; the batch methods only count on the root.
        /// </summary>
        protected byte m_updatingCount;

        protected bool m_isRefreshRequired;

        /// <summary>
        /// Serialization Raw data. @Key will be replaced dynamically by Key.
        /// </summary>
        string m_serializationFileRaw = CacheUtil.EmptyString;
        [CacheXmlIgnore]
        public string SerializationFileRaw
        {
            get
            {
                // Always read from the root, so an internal child reports its root's path while
                // its own field stays empty.
                return this.SerializationRoot.m_serializationFileRaw;
            }
            set
            {
                if (this.SerializationFileRaw != value)
                {
                    if (this.SerializationRoot == this)
                    {
                        this.m_serializationFileRaw = value;
                        return;
                    }

                    // On a child the value is stored on the root, changing the file that the whole
                    // shared tree writes to.
                    this.SerializationRoot.SerializationFileRaw = value;
                }
            }
        }

        public CacheObject()
            : this(null)
        {
        }
        public CacheObject(string key)
        {
            // Must come before IsModified is set below, since that setter compares against
            // SerializationRoot and may forward to it.
            this.SerializationRoot = this;
            this.Key = key;
            this.IsModified = false;
        }

        /// <summary>
        /// True only when every bit of the mask is set: with state 0b0110, HasState(0b0010) is true
        /// and HasState(0b0011) is false.
        /// </summary>
        public bool HasState(byte state)
        {
            return (this.m_state & state) == state;
        }

        protected void AddState(byte state)
        {
            this.SetState((byte)(this.m_state | state));
        }

        /// <summary>
        /// Marks the object modified only when the mask actually changes, so reapplying the same
        /// state causes no write.
        /// </summary>
        protected void SetState(byte state)
        {
            if (this.m_state != state)
            {
                this.m_state = state;
                this.IsModified = true;
            }
        }

        /// <summary>
        /// Returns the requested bits not yet held: state 0b0101 and request 0b0011 give ~0b0101
        /// &amp; 0b0011 = 0b0010.
        /// </summary>
        protected byte GetMissingState(byte requestState)
        {
            return (byte)(~(this.m_state) & requestState);
        }

        [CacheXmlIgnore]
        public abstract string Key
        {
            get;
            protected set;
        }

        [CacheXmlIgnore]
        public CacheObject SerializationRoot
        {
            get
            {
                return this.m_serializationRoot;
            }
            set
            {
                this.m_serializationRoot = value;
                // Takes over the new root's loaded flag; IsLoaded is read from the root from now
                // on anyway.
                this.m_isLoaded = this.m_serializationRoot.m_isLoaded;
                if (!this.m_serializationRoot.IsModified && this.IsModified)
                {
                    this.m_serializationRoot.IsModified = true;
                }
                // A joined child drops its own file path, since SerializationFileRaw is read from
                // the root from now on.
                if (this.m_serializationRoot != this)
                {
                    this.m_serializationFileRaw = CacheUtil.EmptyString;
                }
            }
        }

        [CacheXmlIgnore]
        protected CacheObjectPropsInfo PropsInfo
        {
            get
            {
                // Looked up on the runtime type, so properties declared by subclasses are
                // included.
                return m_typesInfo.GetPropsInfo(this.GetType());
            }
        }

        [CacheXmlIgnore]
        protected bool IsModified
        {
            get
            {
                // An internal child reports its root's flag instead of its own field.
                if (this.SerializationRoot != this)
                {
                    return this.SerializationRoot.IsModified;
                }
                return this.m_isModified;
            }
            set
            {
                // Setting true bubbles up to the root so the shared file is rewritten; setting
                // false clears only this object's field.
                this.m_isModified = value;
                if (value && this.SerializationRoot != this)
                {
                    this.SerializationRoot.IsModified = true;
                }
            }
        }

        [CacheXmlIgnore]
        protected bool IsLoaded
        {
            get
            {
                // Read from the root, while the setter writes this object's field; ReadXml sets it
                // only on the root.
                return this.SerializationRoot.m_isLoaded;
            }
            set
            {
                this.m_isLoaded = value;
            }
        }

        [CacheXmlIgnore]
        protected string SerializationFolder
        {
            get
            {
                // The folder of this object's file, against which its own-file children resolve
                // their relative paths.
                return Path.GetDirectoryName(this.GetSerializationFilePath());
            }
        }

        /// <summary>
        /// Wires a child into this owner: creates it if null, sets its parent and, by the storage
        /// kind of the named property, gives it either the external path or this owner's
        /// serialization root. An unknown name leaves the child only parented, and any exception is
        /// swallowed.
        /// </summary>
        protected void InitializeProperty<TCacheObj>(string propertyName, ref TCacheObj propertyObj) where TCacheObj : CacheObject, new()
        {
            if (propertyObj == null)
            {
                propertyObj = new TCacheObj();
            }
            propertyObj.m_parent = this;
            try
            {
                CacheObjectProperty prop = this.PropsInfo.FindProperty(propertyName);
                if (prop != null)
                {
                    switch (prop.Type)
                    {
                        case CacheObjectProperty.PropertyType.eSimple:
                            break;
                        case CacheObjectProperty.PropertyType.eExternalObject:
                            ExternalCacheObjectProperty externalObject = (ExternalCacheObjectProperty)prop;
                            // The child stays its own root, so the path is stored on it and its
                            // @Key later resolves against this owner's Key.
                            propertyObj.SerializationFileRaw = externalObject.SerializationPath;
                            break;
                        case CacheObjectProperty.PropertyType.eInternalObject:
                            // Joining this owner's root makes the child share its file, loaded
                            // flag and modified flag.
                            propertyObj.SerializationRoot = this.SerializationRoot;
                            break;
                        default:
                            break;
                    }
                }
            }
            catch
            {
            }
        }

        protected string ParseSerializationFileRaw(string raw)
        {
            return raw.Replace("@Key", this.Key);
        }

        /// <summary>
        /// Get the full path of Serialization
        /// </summary>
        protected string GetSerializationFilePath()
        {
            // Children sharing a file resolve to the root's path.
            if (this.SerializationRoot != this)
            {
                return this.SerializationRoot.GetSerializationFilePath();
            }

            string parsedRaw;
            string parentFolder;
            // With a parent, @Key takes the parent's Key and the path is relative to the folder of
            // the parent's file, so paths nest up the parent chain: parent file <cache
            // root>/Projects/p1.xml, parent Key p1 and raw @Key\files.xml resolve to <cache
            // root>/Projects/p1/files.xml.
            if (this.m_parent != null)
            {
                parsedRaw = this.m_parent.ParseSerializationFileRaw(this.SerializationFileRaw);
                parentFolder = this.m_parent.SerializationFolder;
            }
            else
            {
                // Without a parent, @Key is left in place and the raw path is taken relative to
                // the cache root folder.
                parsedRaw = this.SerializationFileRaw;
                parentFolder = CacheUtil.CacheRootFolder;
            }
            // Backslashes in the raw path become the platform separator, so raw paths written with
            // backslashes work on any system.
            return Path.Combine(parentFolder, parsedRaw.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Simple property values alone never cause a write; only a non-empty state or an internal
        /// child that needs writing does.
        /// </summary>
        protected virtual bool NeedWrite()
        {
            if (this.m_state != CacheObject.STAT_NONE)
            {
                return true;
            }

            foreach (var subProp in this.PropsInfo.InternalProperties)
            {
                if (subProp.Type == CacheObjectProperty.PropertyType.eInternalObject)
                {
                    CacheObject value = (CacheObject)subProp.GetValue(this);
                    if (value != null && value.NeedWrite())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Lazy load: the first visit reads the file, and later visits do nothing once the root is
        /// marked loaded.
        /// </summary>
        protected virtual void OnVisit()
        {
            if (!this.IsLoaded)
            {
                this.ReadXml();
            }
        }

        /// <summary>
        /// Batches nest on the root: Begin, Begin, a change and End leave the count at 1 and write
        /// nothing; the final End brings it to 0 and writes once.
        /// </summary>
        public void BeginUpdate()
        {
            if (this.SerializationRoot != this)
            {
                this.SerializationRoot.BeginUpdate();
                return;
            }
            // While the count is above zero WriteXml(CacheXmlWriter) returns at once, so saves
            // inside the batch are skipped.
            this.m_updatingCount++;
        }

        public void EndUpdate()
        {
            if (this.SerializationRoot != this)
            {
                this.SerializationRoot.EndUpdate();
                return;
            }
            this.m_updatingCount--;
            // Nothing is written when the batch made no changes.
            if (this.m_updatingCount == 0 && this.IsModified)
            {
                this.WriteXml();
            }
        }

        public virtual void OnRemove()
        {
        }

        public virtual void OnAdd()
        {
        }

        public void ReadXml()
        {
            // Checked on the root's path, so an object with no file configured never reads.
            if (string.IsNullOrEmpty(this.SerializationFileRaw))
            {
                return;
            }

            if (this.SerializationRoot != this)
            {
                this.SerializationRoot.ReadXml();
                return;
            }

            // Marked before reading, so a missing or unreadable file is not retried on later
            // visits.
            this.IsLoaded = true;
            this.ReadXml(null);
        }

        /// <summary>
        /// Returns null when the file does not exist, which ReadXml treats as nothing to load.
        /// </summary>
        protected CacheXmlReader GetXmlReader()
        {
            string xmlPath = this.GetSerializationFilePath();
            if (File.Exists(xmlPath))
            {
                return new CacheXmlReader(xmlPath);
            }
            return null;
        }

        /// <summary>
        /// With a null reader this object opens and later closes its own file; with a given reader
        /// it reads the nested Object element at the reader's position and leaves the reader open.
        /// Any error is swallowed, leaving the properties read so far in place.
        /// </summary>
        public void ReadXml(CacheXmlReader reader)
        {
            CacheXmlReader xmlReader = reader;
            try
            {
                if (reader == null)
                {
                    xmlReader = this.GetXmlReader();
                }

                if (xmlReader != null)
                {
                    // The finally block still runs on this early return.
                    if (!xmlReader.IsStartElement("Object"))
                    {
                        return;
                    }

                    this.ReadObject(xmlReader);

                    // Consumes the Object end tag, so when nested the caller's reader sits on the
                    // enclosing Property end tag.
                    xmlReader.ReadEndElement();
                }
            }
            catch
            {
            }
            finally
            {
                if (reader == null && xmlReader != null)
                {
                    xmlReader.Close();
                }
                // Loaded data matches the file, so the object is left unmodified afterwards, even
                // when the read failed.
                this.IsModified = false;
            }
        }

        /// <summary>
        /// ReadAttributes here does not read the Type attribute back.
        /// </summary>
        protected virtual void WriteAttribute(ref Dictionary<string, string> attributes)
        {
            Type t = this.GetType();
            attributes.Add("Type", t.Name);

            // STAT_ALL is omitted because a missing State attribute reads back as STAT_ALL,
            // keeping the round trip exact.
            if (this.m_state != CacheObject.STAT_ALL)
            {
                attributes.Add("State", CacheUtil.ToXMLString(this.m_state));
            }

            // Written only when true, matching the false default on reading.
            if (this.IsRefreshRequired)
            {
                attributes.Add("IsRefreshRequired", CacheUtil.ToXMLString(this.IsRefreshRequired));
            }
        }

        protected virtual void ReadAttributes(Dictionary<string, string> attributes)
        {
            string value;

            if (attributes.TryGetValue("State", out value))
            {
                this.m_state = (byte)CacheUtil.FromXMLString(typeof(byte), value);
            }
            else
            {
                this.m_state = CacheObject.STAT_ALL;
            }

            // A pending refresh already set in memory is kept: the file can set it but never clear
            // it.
            if (!this.m_isRefreshRequired)
            {
                if (attributes.TryGetValue("IsRefreshRequired", out value))
                {
                    this.m_isRefreshRequired = (bool)CacheUtil.FromXMLString(typeof(bool), value);
                }
                else
                {
                    this.m_isRefreshRequired = false;
                }
            }
        }

        /// <summary>
        /// Attributes are gathered first because reading the child elements moves the reader off
        /// the Object element, and they are applied only after all properties are read.
        /// </summary>
        protected void ReadObject(CacheXmlReader reader)
        {
            CacheObjectPropsInfo propsInfo = this.PropsInfo;

            Dictionary<string, string> attributes = new Dictionary<string, string>();

            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    attributes.Add(reader.Name, reader.Value);

                } while (reader.MoveToNextAttribute());
            }

            // Steps onto the first child; the loop then handles only start elements at that depth
            // and ends at the Object end tag.
            reader.Read();
            int depth = reader.Depth;
            while (reader.IsStartElement() && reader.Depth == depth)
            {
                if (reader.Name == "Property")
                {
                    string propName = reader.GetAttribute("Name");
                    // Unknown names are skipped, so extra Property elements in a file do not stop
                    // the load.
                    var prop = propsInfo.FindProperty(propName);
                    if (prop != null)
                    {
                        this.ReadProperty(reader, prop);
                    }
                    else
                    {
                        // Skip() steps past the unknown element's end, so the Read() below is
                        // not needed.
                        reader.Skip();
                        continue;
                    }
                }
                else
                {
                    // Non-Property elements go to ReadNode, whose default reads nothing.
                    this.ReadNode(reader);
                }
                // Leaves the end tag of the element just handled; each property reader stops on
                // that end tag.
                reader.Read();
            }

            this.ReadAttributes(attributes);
        }

        /// <summary>
        /// The loop calls Read once after this returns, so an override should leave the reader on
        /// the node's end tag.
        /// </summary>
        protected virtual void ReadNode(CacheXmlReader reader)
        {
        }

        /// <summary>
        /// Virtual hook so subclasses can intercept single properties; the default delegates to the
        /// property's own reader.
        /// </summary>
        protected virtual void ReadProperty(CacheXmlReader reader, CacheObjectProperty property)
        {
            property.ReadProperty(reader, this);
        }

        public void WriteXml()
        {
            // Checked on the root's path, so an object with no file configured never writes.
            if (string.IsNullOrEmpty(this.SerializationFileRaw))
            {
                return;
            }

            if (this.SerializationRoot != this)
            {
                this.SerializationRoot.WriteXml();
                return;
            }
            this.WriteXml(null);
        }

        /// <summary>
        /// Returns null when the resolved path has no file name, for example when it ends in a
        /// separator; WriteXml then writes nothing.
        /// </summary>
        protected CacheXmlWriter GetXmlWriter()
        {
            string xmlPath = this.GetSerializationFilePath();
            if (Path.GetFileName(xmlPath) == string.Empty)
            {
                return null;
            }
            // A missing folder is created; an existing file is deleted first so the new content
            // replaces it.
            if (!Directory.Exists(Path.GetDirectoryName(xmlPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(xmlPath));
            }
            else if (File.Exists(xmlPath))
            {
                File.Delete(xmlPath);
            }

            return new CacheXmlWriter(xmlPath);
        }

        /// <summary>
        /// Skipped entirely while a batch is open. A file is opened only for a modified root that
        /// has something to write; a loaded root left with nothing to write has its old file
        /// removed. A failed write leaves the object modified, so the next write tries again.
        /// External children are written afterwards, even if this write failed.
        /// </summary>
        public void WriteXml(CacheXmlWriter writer)
        {
            if (m_updatingCount > 0)
            {
                return;
            }
            CacheXmlWriter xmlWriter = writer;
            bool failed = false;
            try
            {
                // Computed once, before any file is touched, and used both to open the file and to
                // write content.
                bool needWrite = this.NeedWrite();
                // A given writer means this object is nested in another's file, so no file is
                // opened or deleted here.
                if (writer == null && needWrite && this.IsModified)
                {
                    xmlWriter = this.GetXmlWriter();
                }
                else if (writer == null && this.IsModified && this.SerializationRoot == this && this.IsLoaded
                    && File.Exists(this.GetSerializationFilePath()))
                {
                    File.Delete(this.GetSerializationFilePath());
                }

                // With a given writer nothing is emitted unless this object needs writing.
                if (xmlWriter != null && needWrite)
                {
                    xmlWriter.WriteStartElement("Object");
                    Dictionary<string, string> attributes = new Dictionary<string, string>();
                    this.WriteAttribute(ref attributes);
                    foreach (var att in attributes)
                    {
                        xmlWriter.WriteAttributeString(att.Key, att.Value);
                    }

                    this.WriteObject(xmlWriter);
                    xmlWriter.WriteFullEndElement();
                }
            }
            catch
            {
                failed = true;
                // A nested object's failure is the failure of the file it is written into.
                if (writer != null)
                {
                    throw;
                }
            }
            finally
            {
                if (writer == null && xmlWriter != null)
                {
                    xmlWriter.Close();
                }
                // Only a failure keeps the object modified; on a nested object false clears just
                // its own field, never the root's.
                this.IsModified = failed;
            }

            // External children decide for themselves, each through its own modified flag and
            // write check.
            foreach (var externalProp in this.PropsInfo.ExternalProperties)
            {
                externalProp.WriteProperty(null, this);
            }
        }

        /// <summary>
        /// External properties are skipped here because they live in their own files.
        /// </summary>
        protected virtual void WriteObject(CacheXmlWriter writer)
        {
            foreach (var prop in this.PropsInfo.InternalProperties)
            {
                this.WriteProperty(writer, prop);
            }
        }

        protected virtual void WriteProperty(CacheXmlWriter writer, CacheObjectProperty property)
        {
            property.WriteProperty(writer, this);
        }

        [CacheXmlIgnore]
        public virtual bool IsRefreshRequired
        {
            get
            {
                return this.m_isRefreshRequired;
            }
            set
            {
                // Only a real change marks the object modified.
                if (this.m_isRefreshRequired != value)
                {
                    this.m_isRefreshRequired = value;
                    this.IsModified = true;
                }

                // Setting true cascades to every non-null CacheObject property, internal and
                // external, even when this object was already flagged; setting false does not
                // cascade.
                if (value)
                {
                    foreach (var prop in this.PropsInfo.AllProperties)
                    {
                        if (prop.Type != CacheObjectProperty.PropertyType.eSimple)
                        {
                            CacheObject subObject = (CacheObject)prop.GetValue(this);
                            if (subObject != null)
                            {
                                subObject.IsRefreshRequired = true;
                            }
                        }
                    }
                }
            }
        }
    }
}
