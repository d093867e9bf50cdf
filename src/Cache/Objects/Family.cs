/*
 * Caches one content family keyed by its GUID, assembled from three server answers: the plain
 * family with id and revision, the per-language table-of-contents entry, and the derived-family
 * link. Each FromClient sets its own state bit, STAT_NONTOCFAM, STAT_TOCFAM or STAT_DERIVEDFAM,
 * and the matching ToClient returns data only while that bit is set and no refresh is pending.
 * Setters raise IsModified only when a value changes. Display names, descriptions and aspects are
 * lists created on first read, and the four link properties share one nested object whose presence
 * is what FromSourceSpecified reports.
 */
using System;
using System.IO;
using CCServerProxies.Cache;
using CCServerProxies.Cache.Base;
using CCServerProxies.Content;
using CCServerProxies.Cache.Utils;

namespace CCServerProxies.Cache.Objects
{
	internal class Family : VersionedCacheObject, 
			ISimpleObjectConversion<CCServerProxies.Content.Family>, 
			IMultiLanguageObjectConversion<CCServerProxies.Content.TOCFamily>, 
			ISimpleObjectConversion<CCServerProxies.Content.DerivedFamilyLink>
	{
		#region Constructors
		public Family(string key) : base(key)
		{
		}
		#endregion //Constructors
		#region VersionedCacheObject Members
		[CacheXmlIgnore]
		public override Guid ClientRevision
		{
			// ClientRevision aliases RevisionId, so writing either one writes the same field.
			get { return RevisionId; }
			protected set { RevisionId = value; }
		}
        #endregion //VersionedCacheObject Members
        #region Base Members
        [CacheXmlIgnore]
		public override string Key
		{
			// Formatting a Guid with "{0}" gives the same text as ToString, so this key matches
			// GetKeyFromClient.
			get { return string.Format ("{0}", this.InternalName); }
			protected set { InternalName = new Guid(value); }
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

		private string m_lastModifiedTime = CacheUtil.EmptyString;
		public string LastModifiedTime
		{
			get { return m_lastModifiedTime; }
			protected set {
				if (m_lastModifiedTime != value)
				{
					m_lastModifiedTime = value;
					IsModified = true;
				}
			}
		}

        private Guid m_libraryId;
        public Guid LibraryId
		{
			get { return m_libraryId; }
        	protected set {
        		if (m_libraryId != value)
        		{
	                m_libraryId = value;
        			IsModified = true;
        		}
        	}
        }

        /// <summary>
        /// Created on first read through InitializeProperty; ToClient and FromClient address it by
        /// language.
        /// </summary>
        private LocalizedStringList m_descriptions;
        public LocalizedStringList Descriptions
		{
			get {
				if (m_descriptions == null)
					this.InitializeProperty("Descriptions", ref m_descriptions);
				return (m_descriptions); }
        }

		private string m_manufacturer = CacheUtil.EmptyString;
		public string Manufacturer
		{
			get { return m_manufacturer; }
			protected set {
				if (m_manufacturer != value)
				{
					m_manufacturer = value;
					IsModified = true;
				}
			}
		}

		private string m_standardsOrg = CacheUtil.EmptyString;
		public string StandardsOrg
		{
			get { return m_standardsOrg; }
			protected set {
				if (m_standardsOrg != value)
				{
					m_standardsOrg = value;
					IsModified = true;
				}
			}
		}

		// Derived family Link Properties
		private DerivedFamilyLink m_derivedFamilyLink = null;
		/// <summary>
		/// Each of these four setters creates the link object if absent, so setting any of them,
		/// even to Guid.Empty or false, makes FromSourceSpecified true.
		/// </summary>
		public Guid FromSource
		{
			get { return (m_derivedFamilyLink == null ? Guid.Empty : m_derivedFamilyLink.FromSource); }
			protected set
			{
				if (m_derivedFamilyLink == null)
					m_derivedFamilyLink = new DerivedFamilyLink();
				if (m_derivedFamilyLink.FromSource != value)
				{
					m_derivedFamilyLink.FromSource = value;
					IsModified = true;
				}
			}
		}
		/// <summary>
		/// Setting true on a missing link creates one with empty values; setting false drops the
		/// link and every value in it; setting the current value changes nothing.
		/// </summary>
		public bool FromSourceSpecified
		{
			get { return m_derivedFamilyLink != null; }
			protected set
			{
				if (FromSourceSpecified != value)
				{
					IsModified = true;
					if (value)
						m_derivedFamilyLink = new DerivedFamilyLink();
					else
						m_derivedFamilyLink = null;
				}
			}
		}
		public Guid SourceRevisionId
		{
			get { return (m_derivedFamilyLink == null ? Guid.Empty : m_derivedFamilyLink.SourceRevision); }
			protected set
			{
				if (m_derivedFamilyLink == null)
					m_derivedFamilyLink = new DerivedFamilyLink();
				if (m_derivedFamilyLink.SourceRevision != value)
				{
					m_derivedFamilyLink.SourceRevision = value;
					IsModified = true;
				}
			}
		}
		public Guid SourceMoniker
		{
			get { return (m_derivedFamilyLink == null ? Guid.Empty : m_derivedFamilyLink.SourceMoniker); }
			protected set
			{
				if (m_derivedFamilyLink == null)
					m_derivedFamilyLink = new DerivedFamilyLink();
				if (m_derivedFamilyLink.SourceMoniker != value)
				{
					m_derivedFamilyLink.SourceMoniker = value;
					IsModified = true;
				}
			}
		}
		public bool Active
		{
			get { return m_derivedFamilyLink == null ? false : m_derivedFamilyLink.Active; }
			protected set
			{
				if (m_derivedFamilyLink == null)
					m_derivedFamilyLink = new DerivedFamilyLink();
				if (m_derivedFamilyLink.Active != value)
				{
					m_derivedFamilyLink.Active = value;
					IsModified = true;
				}
			}
		}

		private int m_healthStatus;
		public int HealthStatus
		{
			get { return m_healthStatus; }
			protected set {
				if (m_healthStatus != value)
				{
					m_healthStatus = value;
					IsModified = true;
				}
			}
		}

		private bool m_healthStatusSpecified;
		public bool HealthStatusSpecified
		{
			get { return m_healthStatusSpecified; }
			protected set {
				if (m_healthStatusSpecified != value)
				{
					m_healthStatusSpecified = value;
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

		private FamilyAspectList m_familyAspects;
		/// <summary>
		/// The attribute path names the same Families file that OnRemove deletes.
		/// </summary>
		[CacheXmlFullPath("Families\\@Key.xml")]
		public FamilyAspectList FamilyAspects
		{
			get {
				if (m_familyAspects == null)
					this.InitializeProperty("FamilyAspects", ref m_familyAspects);
				return (m_familyAspects); }
		}

		private LocalizedStringList m_displayNames;
		public LocalizedStringList DisplayNames
		{
			get {
				if (m_displayNames == null)
					this.InitializeProperty("DisplayNames", ref m_displayNames);
				return (m_displayNames); }
		}
		#endregion //Properties
		#region Base Members
		public override void OnRemove()
		{
			base.OnRemove();
			try
			{
				// The aspects are cleared in memory before their file is deleted; any exception
				// here, including one from Path.Combine on a null folder, is swallowed after
				// base.OnRemove has already run.
				string fullFileName = Path.Combine(SerializationFolder, "Families", Key + ".xml");
				FamilyAspects.Clear();
				File.Delete(fullFileName);
			}
			catch { }
		}
		#endregion //Base Members
		#region Keys
		public static string GetKeyFromClient(CCServerProxies.Content.Family obj)
		{
			return GetKeyFromClient (obj.FamilyId);
		}
		public static string GetKeyFromClient(CCServerProxies.Content.TOCFamily obj)
		{
			return GetKeyFromClient(obj.InternalName);
		}
		public static string GetKeyFromClient(Guid internalname)
		{
			return internalname.ToString();
		}
		#endregion //Keys

		#region ISimpleObjectConversion Members
		/// <summary>
		/// This view returns only FamilyId and RevisionId and needs just the STAT_NONTOCFAM bit.
		/// </summary>
		public bool ToClient(out Content.Family family)
		{
			// indicate interest
			this.OnVisit();
			family = null;
			// Check the State
			if (!HasState (STAT_NONTOCFAM) || IsRefreshRequired)
				return false;

			family = new Content.Family();
			
			family.FamilyId = InternalName;
			family.RevisionId = RevisionId;
			
			return (true);
		}
        public bool ToClient(string lang, out Content.TOCFamily family)
        {
            // indicate interest
            this.OnVisit();
            family = null;
            // Check the State
            Value value, description;
            // The display name and description for lang must both be cached; for example, with
            // names stored only for "en", a request for "de" returns false even though the TOC bit
            // is set.
            if (!HasState(STAT_TOCFAM) || IsRefreshRequired ||
                (!DisplayNames.ToClient(lang, out value)) ||
                (!Descriptions.ToClient(lang, out description)))
                return (false);

            family = new Content.TOCFamily();

            family.InternalName = InternalName;
            family.RevisionId = RevisionId;
            family.LastModifiedTime = LastModifiedTime;
            family.Library = LibraryId;
            family.DisplayName = value.Value1;
            family.Description = description.Value1;
            family.Manufacturer = Manufacturer;
            family.StandardsOrg = StandardsOrg;
            family.FromSource = FromSource;
            family.FromSourceSpecified = FromSourceSpecified;
            family.SourceRevisionId = SourceRevisionId;
            family.SourceRevisionIdSpecified = FromSourceSpecified;
            family.SourceMoniker = SourceMoniker;
            family.SourceMonikerSpecified = FromSourceSpecified;
            family.SourceActive = Active;
            family.SourceActiveSpecified = FromSourceSpecified;
            family.HealthStatus = HealthStatus;
            family.HealthStatusSpecified = HealthStatusSpecified;
            return (true);
        }
		/// <summary>
		/// A true result with a null link means the family is known to have no source. Examples:
		/// TOC data without a source gives true and null; TOC data with a source but no derived
		/// fetch gives false; after a derived fetch with a source, a filled link.
		/// </summary>
		public bool ToClient(out Content.DerivedFamilyLink link)
		{
			// indicate interest
			this.OnVisit();
			link = null;
			// Check the State
			if (IsRefreshRequired)
				return false;

			else if (HasState(STAT_TOCFAM) && FromSource == Guid.Empty)
				return true;
			else if (!HasState(STAT_DERIVEDFAM))
				return false;

			// Reached only with STAT_DERIVEDFAM set; an empty source here also answers true with a
			// null link.
			if (FromSource == Guid.Empty)
				return true;
			// All Specified flags copy FromSourceSpecified, which is true here because a non-empty
			// FromSource implies the link object exists.
			link = new Content.DerivedFamilyLink();
			link.Active = Active;
			link.Id = Id;
			link.SrcLibrary = FromSource;
			link.SrcLibrarySpecified = FromSourceSpecified;
			link.SrcMoniker = SourceMoniker;
			link.SrcMonikerSpecified = FromSourceSpecified;
			link.SrcRevisionId = SourceRevisionId;
			link.SrcRevisionIdSpecified = FromSourceSpecified;
			return (true);

		}

		#endregion //ISimpleObjectConversion Members
		#region IMultiLanguageObjectConversion<TOCFamily> Members
		public void FromClient(Content.Family family)
		{
			// indicate interest
			this.OnVisit();
			BeginUpdate();
			// A pending refresh uses SetState rather than AddState for this bit, the same pattern
			// as the other FromClient methods.
			if (IsRefreshRequired)
				SetState(STAT_NONTOCFAM);
			else
				AddState(STAT_NONTOCFAM);
			IsRefreshRequired = false;

			// RevisionId and ClientRevision write the same field, and CheckRevision then receives
			// the same revision.
			InternalName = family.FamilyId;
			RevisionId = family.RevisionId;
			ClientRevision = family.RevisionId;
			CheckRevision(family.RevisionId);
			EndUpdate();
		}

		public void FromClient(string lang, Content.TOCFamily family)
		{
			// indicate interest
			this.OnVisit();
			BeginUpdate();
			// Set the State properly
			if (IsRefreshRequired)
				SetState(STAT_TOCFAM);
			else
				AddState(STAT_TOCFAM);
			IsRefreshRequired = false;

			InternalName = family.InternalName;
			RevisionId = family.RevisionId;
			LastModifiedTime = family.LastModifiedTime;
			LibraryId = family.Library;
			// Both lists store their entry under the same lang.
			Value value = new Value();
			value.lang = lang;
			value.Value1 = family.DisplayName;
			DisplayNames.FromClient(lang, value);
			value.Value1 = family.Description;
			Descriptions.FromClient(lang, value);
			Manufacturer = family.Manufacturer;
			StandardsOrg = family.StandardsOrg;
			// The flag is set before the values because each value setter creates the link; when
			// the flag is false, earlier link data is discarded and the values stay empty.
			FromSourceSpecified = family.FromSourceSpecified;
			if (FromSourceSpecified)
			{
				FromSource = family.FromSource;
				SourceRevisionId = family.SourceRevisionId;
				SourceMoniker = family.SourceMoniker;
				Active = family.SourceActive;
			}
			HealthStatus = family.HealthStatus;
			HealthStatusSpecified = family.HealthStatusSpecified;

			ClientRevision = family.RevisionId;
			CheckRevision(family.RevisionId);
			EndUpdate();
		}
		public void FromClient(Content.DerivedFamilyLink link)
		{
			// indicate interest
			this.OnVisit();
			BeginUpdate();

			// When the TOC entry is cached, no link was fetched yet and the answer has no source,
			// only the flag is cleared; STAT_DERIVEDFAM stays unset and a pending refresh is left
			// pending.
			if (HasState(STAT_TOCFAM) && !HasState(STAT_DERIVEDFAM) && link.SrcLibrary == Guid.Empty)
			{
				if (!IsRefreshRequired)
					FromSourceSpecified = false;
			}
			else
			{
				// Set the State properly
				if (IsRefreshRequired)
					SetState(STAT_DERIVEDFAM);
				else
					AddState(STAT_DERIVEDFAM);
				IsRefreshRequired = false;

				if (link.SrcLibrary == Guid.Empty)
				{
					// Assigning FromSource creates the link object, so the flag is cleared
					// afterwards to leave no link at all.
					FromSource = Guid.Empty;
					FromSourceSpecified = false;
				}
				else
				{
					Active = link.Active;
					// Id is assigned only here, so it holds the derived link's id.
					Id = link.Id;
					FromSource = link.SrcLibrary;
					FromSourceSpecified = link.SrcLibrarySpecified;
					SourceMoniker = link.SrcMoniker;
					SourceRevisionId = link.SrcRevisionId;
				}
				
				// No revision of this family comes with the link, so m_serverRevision is written
				// through ClientRevision into RevisionId, and no CheckRevision follows.
				ClientRevision = m_serverRevision;
			}

			EndUpdate();
		}
		#endregion //IMultiLanguageObjectConversion<TOCFamily> Members
		#region Variables
        /// <summary>
        /// Distinct bits, one per FromClient, so each of the three answers is tracked separately.
        /// </summary>
        public const byte STAT_TOCFAM = 0x01;
        public const byte STAT_NONTOCFAM = 0x02;
        public const byte STAT_DERIVEDFAM = 0x04;
       
		/// <summary>
		/// Holds the derived-link values; whether an instance exists is what FromSourceSpecified
		/// returns.
		/// </summary>
		private class DerivedFamilyLink
		{
			public Guid FromSource;
			public Guid SourceRevision;
			public Guid SourceMoniker;
			public bool Active;
		}
		#endregion //Variables
	}
}
