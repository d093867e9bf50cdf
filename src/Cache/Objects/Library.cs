/*
 * Caches one library keyed by its name, combining three server answers: the table-of-contents
 * entry, the full library info with attributes, and the knowledge-library record. Each FromClient
 * sets one state bit, and the matching ToClient answers only while that bit is set and no refresh
 * is pending. Setters flag IsModified on change. Families, categories and domains are child lists
 * created on first read, with storage paths that begin with the library key. OnRemove deletes the
 * library's folder after the base removal.
 */
using System;
using System.IO;
using CCServerProxies.Cache;
using CCServerProxies.Cache.Base;
using CCServerProxies.Content;
using CCServerProxies.Cache.Utils;

namespace CCServerProxies.Cache.Objects
{
	internal class Library : VersionedCacheObject, 
			ISimpleObjectConversion<CCServerProxies.Content.LibraryInfo>, 
			ISimpleObjectConversion<CCServerProxies.Content.TOCLibrary>, 
			ISimpleObjectConversion<CCServerProxies.KnowledgeLibrary.KnowledgeLibrary>
	{
		#region Constructor
		public Library(string key) : base(key)
		{
		}
		#endregion //Constructor
		#region VersionedCacheObject Members
		[CacheXmlIgnore]
		public override Guid ClientRevision
		{
			get { return RevisionId; }
			protected set { RevisionId = value; }
		}
		#endregion //VersionedCacheObject Members
		#region Base Members
		[CacheXmlIgnore]
		public override string Key
		{
			// The name is the key, so changing LibraryName changes Key.
			get { return LibraryName;  }
			protected set { LibraryName = value; }
		}
		#endregion //Base Members
		#region Properties
        private Guid m_internalName;
        public Guid InternalName
		{
			get { return m_internalName; }
        	protected set {
        		if (m_internalName != value)
        		{
	                m_internalName = value;
        			IsModified = true;
        		}
        	}
        }

        private Guid m_revisionId;
        public Guid RevisionId
		{
			get { return m_revisionId; }
        	protected set {
        		if (m_revisionId != value)
        		{
	                m_revisionId = value;
        			IsModified = true;
        		}
        	}
        }

        /// <summary>
        /// Null means the library has no attributes; the setter runs InitializeProperty only for a
        /// non-null list and, unlike the other setters, does not raise IsModified.
        /// </summary>
        private AttributeList m_attributes;
        public AttributeList Attributes
		{
			get { return m_attributes; }
			protected set {
				if (m_attributes != value)
                {
					m_attributes = value;
					if (value != null)
						this.InitializeProperty("Attributes", ref m_attributes);
                }
			}
        }

		private string m_defaultLanguage = CacheUtil.EmptyString;
		public string DefaultLanguage
		{
			get { return m_defaultLanguage; }
			protected set {
				if (m_defaultLanguage != value)
				{
					m_defaultLanguage = value;
					IsModified = true;
				}
			}
		}

		private string m_libraryName = CacheUtil.EmptyString;
		public string LibraryName
		{
			get { return m_libraryName; }
			protected set {
				if (m_libraryName != value)
				{
					m_libraryName = value;
					IsModified = true;
				}
			}
		}

		private string m_displayName = CacheUtil.EmptyString;
		public string DisplayName
		{
			get { return m_displayName; }
			protected set {
				if (m_displayName != value)
				{
					m_displayName = value;
					IsModified = true;
				}
			}
		}

		private string m_icon = CacheUtil.EmptyString;
		public string Icon
		{
			get { return m_icon; }
			protected set {
				if (m_icon != value)
				{
					m_icon = value;
					IsModified = true;
				}
			}
		}

		private bool m_readOnly;
		public bool ReadOnly
		{
			get { return m_readOnly; }
			protected set {
				if (m_readOnly != value)
				{
					m_readOnly = value;
					IsModified = true;
				}
			}
		}

		private string m_displayVersion = CacheUtil.EmptyString;
		public string DisplayVersion
		{
			get { return m_displayVersion; }
			protected set {
				if (m_displayVersion != value)
				{
					m_displayVersion = value;
					IsModified = true;
				}
			}
		}

		private DateTime m_createDate;
		public DateTime CreateDate
		{
			get { return m_createDate; }
			protected set {
				if (m_createDate != value)
				{
					m_createDate = value;
					IsModified = true;
				}
			}
		}

		private long m_createUserId;
		public long CreateUserId
		{
			get { return m_createUserId; }
			protected set {
				if (m_createUserId != value)
				{
					m_createUserId = value;
					IsModified = true;
				}
			}
		}

		private string m_partitionId = CacheUtil.EmptyString;
		public string PartitionId
		{
			get { return m_partitionId; }
			protected set {
				if (m_partitionId != value)
				{
					m_partitionId = value;
					IsModified = true;
				}
			}
		}

        private long m_id;
        public long Id
		{
			get { return m_id; }
			protected set {
				if (m_id != value)
				{
					m_id = value;
					IsModified = true;
				}
			}
        }

        private bool m_supportsFullText;
        public bool SupportsFullText
		{
			get { return m_supportsFullText; }
			protected set {
				if (m_supportsFullText != value)
				{
					m_supportsFullText = value;
					IsModified = true;
				}
			}
		}

		private FamilyList m_families;
		[CacheXmlFullPath("@Key\\" + CacheUtil.FAMILIES)]
		public FamilyList Families
		{
			get {
				if (m_families == null)
					this.InitializeProperty("Families", ref m_families);
				return (m_families); 
			}
		}

        private RootCategoryList m_categories;
        [CacheXmlFullPath("@Key\\" + CacheUtil.CATEGORIES)]
        public RootCategoryList Categories
        {
            get {
				if (m_categories == null)
					this.InitializeProperty("Categories", ref m_categories);
				return (m_categories);
			}
        }

        private DomainList m_domains;
        [CacheXmlFullPath("@Key\\" + CacheUtil.DOMAINS)]
        public DomainList Domains
        {
            get {
				if (m_domains == null)
					this.InitializeProperty("Domains", ref m_domains);
				return (m_domains); 
			}
        }
		#endregion //Properties
		#region Base Members
		public override void OnRemove()
        {
            base.OnRemove();
            try
			{
				// Deleting is skipped without a serialization folder, so a relative key can never
				// delete under the working directory, and for a key that is rooted or climbs out
				// of that folder, so only the library's own folder is ever deleted.
				if (!string.IsNullOrEmpty(SerializationFolder))
				{
					// For example, with folder /cache and key Lib the full path /cache/Lib starts
					// with /cache/ and is deleted; key .. resolves to / and an empty key to /cache
					// itself, and neither is deleted.
					string folder = Path.GetFullPath(Path.Combine(SerializationFolder, Key));
					if (folder.StartsWith(Path.GetFullPath(SerializationFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
		                Directory.Delete(folder, true);
				}
			}
			catch { }
        }
		#endregion //Base Members
		#region ISimpleObjectConversion Members
		public bool ToClient(out LibraryInfo obj)
		{
			// indicate interest
			this.OnVisit();
			obj = null;
			if (!HasState(STAT_NONTOCLIB) || IsRefreshRequired)
				return false;
			obj = new LibraryInfo();
			// A library without attributes yields an empty array rather than null; a list that
			// fails to convert makes the whole call fail.
			if (Attributes == null)
				obj.Attributes = new CategoryAttribute[0];
			else if (!Attributes.ToClient(out obj.Attributes))
				return false;
			obj.DefaultLanguage = DefaultLanguage;
			obj.DisplayName = DisplayName;
			obj.DisplayVersion = DisplayVersion;
			obj.Icon = Icon;
			obj.LibraryId = InternalName;
			obj.LibraryName = LibraryName;
			obj.ReadOnly = ReadOnly;
			obj.RevisionId = RevisionId;
			obj.SupportsFullText = SupportsFullText;
			return true;
		}
		public bool ToClient(out TOCLibrary library)
		{
			// indicate interest
			this.OnVisit();
			library = null;
			if (!HasState(STAT_TOCLIB) || IsRefreshRequired)
				return false;
			library = new TOCLibrary();
			// The TOC display name is the library name, matching the key
			// GetKeyFromClient(TOCLibrary) builds.
			library.DisplayName = LibraryName;
			library.RevisionId = RevisionId;
			library.InternalName = InternalName;
			return true;
		}

		public bool ToClient(out KnowledgeLibrary.KnowledgeLibrary library)
        {
            // indicate interest
            this.OnVisit();
            library = null;
            // Needs only the STAT_KNOWLEDGELIB bit, so this record can be served without the info
            // or TOC data.
            if (!HasState(STAT_KNOWLEDGELIB) || IsRefreshRequired)
                return false;
            library = new KnowledgeLibrary.KnowledgeLibrary();
            library.Id = Id;
            library.CreateDate = CreateDate;
            library.CreateUserId = CreateUserId;
            library.LibraryGuid = InternalName;
            library.Name = LibraryName;
            library.PartitionId = PartitionId;
            return true;
        }

        

        public void FromClient(KnowledgeLibrary.KnowledgeLibrary library)
        {
            // indicate interest
            this.OnVisit();
            BeginUpdate();

            // A pending refresh uses SetState rather than AddState, and the refresh flag is
            // cleared right after.
            if (IsRefreshRequired)
            {
                SetState(STAT_KNOWLEDGELIB);
            }
            else
            {
                AddState(STAT_KNOWLEDGELIB);
            }
            IsRefreshRequired = false;

            Id = library.Id;
            CreateDate = library.CreateDate;
            CreateUserId = library.CreateUserId;
            InternalName = library.LibraryGuid;
            LibraryName = library.Name;
            PartitionId = library.PartitionId;

            // The knowledge-library record carries no revision, so RevisionId takes
            // m_serverRevision through ClientRevision; no CheckRevision follows.
            ClientRevision = m_serverRevision;

            EndUpdate();
        }
        public void FromClient(LibraryInfo library)
		{
			// indicate interest
			this.OnVisit();
			BeginUpdate();
			if (IsRefreshRequired)
				SetState(STAT_NONTOCLIB);
			else
				AddState(STAT_NONTOCLIB);
			IsRefreshRequired = false;

			// Example: an empty or null attribute array sets Attributes to null, which ToClient
			// later answers with an empty array; a non-empty one reuses or creates the list before
			// filling it.
			if (library.Attributes != null && library.Attributes.Length > 0)
			{
				if (Attributes == null)
					Attributes = new AttributeList();
				Attributes.FromClient(library.Attributes);
			}
			else
			{
				Attributes = null;
			}
			DefaultLanguage = library.DefaultLanguage;
			DisplayName = library.DisplayName;
			DisplayVersion = library.DisplayVersion;
			Icon = library.Icon;
			InternalName = library.LibraryId;
			LibraryName = library.LibraryName;
			ReadOnly = library.ReadOnly;
			RevisionId = library.RevisionId;
			// RevisionId and ClientRevision are the same field, so both assignments store
			// library.RevisionId before CheckRevision.
			ClientRevision = library.RevisionId;
			SupportsFullText = library.SupportsFullText;

			CheckRevision(library.RevisionId);
			EndUpdate();
		}
		public void FromClient(TOCLibrary library)
		{
			// indicate interest
			this.OnVisit();
			BeginUpdate();
			if (IsRefreshRequired)
				SetState(STAT_TOCLIB);
			else
				AddState(STAT_TOCLIB);
			IsRefreshRequired = false;

			// The TOC entry supplies no separate library name, so its display name becomes
			// LibraryName and thereby the key.
			LibraryName = library.DisplayName;
			InternalName = library.InternalName;
			RevisionId = library.RevisionId;
			ClientRevision = library.RevisionId;
			CheckRevision(library.RevisionId);
			EndUpdate();
		}
		#endregion // ISimpleObjectConversion Members
		#region Keys
        /// <summary>
        /// Distinct bits, one per FromClient, so each of the three answers is tracked separately.
        /// </summary>
        public const byte STAT_TOCLIB = 0x01;
        public const byte STAT_NONTOCLIB = 0x02;
        public const byte STAT_KNOWLEDGELIB = 0x04;
        public static string GetKeyFromClient(LibraryInfo obj)
		{
			return GetKeyFromClient(obj.LibraryName);
		}
		public static string GetKeyFromClient(TOCLibrary obj)
		{
			return GetKeyFromClient(obj.DisplayName);
        }
        public static string GetKeyFromClient(KnowledgeLibrary.KnowledgeLibrary obj)
        {
            return GetKeyFromClient(obj.Name);
        }
		/// <summary>
		/// The key is the name unchanged, so libraries are told apart only by name; a rooted or
		/// climbing name is caught only by the folder check in OnRemove.
		/// </summary>
		public static string GetKeyFromClient(string libName)
		{
			return libName;
		}
		#endregion Key

    }
}
