/*
 * Caches one category from the content service in two shapes: a detailed form (Content.Category),
 * loaded piece by piece according to bit flags, and a table-of-contents form
 * (Content.TOCCategory). The FromClient methods copy a client object into the cache inside
 * BeginUpdate/EndUpdate and record in the state flags which shape and parts are now held. The
 * ToClient methods rebuild a client object only when every requested part is present and no
 * refresh is pending; otherwise they return false so the caller can fetch again. Nested
 * attributes, parameters, subcategories and family references are delegated to their own list
 * types. Icons live in a CategoryIcons collection reached through RootCategoryList, which must be
 * assigned before either detailed conversion runs.
 */
using CCServerProxies.Cache.Base;
using CCServerProxies.Cache.Utils;
using CCServerProxies.Content;
using System;

namespace CCServerProxies.Cache.Objects
{
	internal class Category : CacheObject,
        IPartialObjectConversion<CCServerProxies.Content.Category>,
        IMultiLanguageObjectConversion<CCServerProxies.Content.TOCCategory>
    {
        #region Constants
        /// <summary>
        /// Bit flags, one per power of two, so any mix fits in one byte and is tested with
        /// CacheUtil.HasState. For example, a detailed request for attributes and subcategories is
        /// STAT_NONTOCCAT | STAT_ATTRIBUTES | STAT_SUBCATEGORIES = 2 + 4 + 16 = 22. STAT_TOCCAT is
        /// the only flag that the table-of-contents conversions set or check.
        /// </summary>
        public const byte STAT_TOCCAT = 1;
        public const byte STAT_NONTOCCAT = 2;
        public const byte STAT_ATTRIBUTES = 4;
        public const byte STAT_PARAMETERS = 8;
        public const byte STAT_SUBCATEGORIES = 16;
        /// <summary>
        /// Asks for the display name in every stored language, not just the requested one. Before
        /// it is passed down to parameters it must be translated to
        /// CategoryParameter.STAT_DISPLAYNAMES (4), because the two classes number their flags
        /// differently.
        /// </summary>
        public const byte STAT_DISPLAYNAMES = 32;
        #endregion

        #region Private member
        private string m_versionTime = CacheUtil.EmptyString;

        /// <summary>
        /// Gives access to the shared CategoryIcons. Both detailed conversions dereference it
        /// without a null check, so it must be set before they are called.
        /// </summary>
        private RootCategoryList m_rootCategoryList;
        private Guid m_internalName;
        private Guid m_revisionId;
        private Guid m_libraryId;
        private string m_mnemonic = CacheUtil.EmptyString;
        private string m_specialAuthoring = CacheUtil.EmptyString;
        private bool m_hidden;
        private bool m_hiddenSpecified;
        /// <summary>
        /// Guid.Empty means no display-name id. ToClient sends it as null, and FromClient leaves it
        /// unchanged when the client string is null or empty.
        /// </summary>
        private Guid m_displayNameId = CacheUtil.EmptyGuid;
        private string m_domainName = CacheUtil.EmptyString;
        private bool m_isDomain;
        private DateTime m_lastModDate;
        private bool m_lastModDateSpecified;
        private long m_id;
        private AttributeList m_attributes;
        private CategoryParameterList m_parameters;
        private LocalizedStringList m_displayNames;
        private CategoryList m_subCategories;
        /// <summary>
        /// Read and written only by the table-of-contents conversions.
        /// </summary>
        private FamilyRefs   m_familyRef;
        #endregion

        #region Constructors
        public Category(string key)
            : base(key)
        { 
        }
        #endregion

        #region Properties
        /// <summary>
        /// Key is not stored separately: it is the InternalName GUID in Guid.ToString's default
        /// form. GetKeyFromClient builds the same string, so a lookup by a client object's key
        /// finds this entry.
        /// </summary>
        [CacheXmlIgnore]
        public override string Key
        {
            get
            {
                return InternalName.ToString();
            }
            protected set
            {
                // new Guid(value) throws FormatException for a string that is not a GUID, so only
                // keys in GUID form may be assigned.
                InternalName = new Guid(value);
            }
        }

        [CacheXmlIgnore]
        public RootCategoryList RootCategoryList
        {
            get
            {
                return m_rootCategoryList;
            }
            // Unlike the other setters, this one marks the object modified even when the same list
            // is assigned again. It also hands the list to an existing subcategory list so that
            // nested categories reach the same icons.
            set
            {
                m_rootCategoryList = value;
                if (m_subCategories != null)
                {
                    m_subCategories.RootCategoryList = m_rootCategoryList;
                }
                IsModified = true;
            }
        }

        public Guid InternalName
        {
            get
            {
                return m_internalName;
            }
            protected set
            {
                // Scalar setters here set IsModified only when the value actually changes, so
                // reloading identical client data does not set it.
                if (m_internalName != value)
                {
                    m_internalName = value;
                    IsModified = true;
                }
            }
        }

        public Guid RevisionId
        {
            get
            {
                return m_revisionId;
            }
            protected set
            {
                if (m_revisionId != value)
                {
                    m_revisionId = value;
                    IsModified = true;
                }
            }
        }

        public Guid LibraryId
        {
            get
            {
                return m_libraryId;
            }
            protected set
            {
                if (m_libraryId != value)
                {
                    m_libraryId = value;
                    IsModified = true;
                }
            }
        }

        public bool Hidden
        {
            get
            {
                return m_hidden;
            }
            protected set
            {
                if (m_hidden != value)
                {
                    m_hidden = value;
                    IsModified = true;
                }
            }
        }

        public bool HiddenSpecified
        {
            get
            {
                return m_hiddenSpecified;
            }
            protected set
            {
                if (m_hiddenSpecified != value)
                {
                    m_hiddenSpecified = value;
                    IsModified = true;
                }
            }
        }

        public string VersionTime
        {
            get
            {
                return m_versionTime;
            }
            protected set
            {
                if (m_versionTime != value)
                {
                    m_versionTime = value;
                    IsModified = true;
                }
            }
        }

        public string Mnemonic
        {
            get
            {
                return m_mnemonic;
            }
            protected set
            {
                if (m_mnemonic != value)
                {
                    m_mnemonic = value;
                    IsModified = true;
                }
            }
        }

        public string SpecialAuthoring
        {
            get
            {
                return m_specialAuthoring;
            }
            protected set
            {
                if (m_specialAuthoring != value)
                {
                    m_specialAuthoring = value;
                    IsModified = true;
                }
            }
        }

        public Guid DisplayNameId
        {
            get
            {
                return m_displayNameId;
            }
            protected set
            {
                if (m_displayNameId != value)
                {
                    m_displayNameId = value;
                    IsModified = true;
                }
            }
        }

        public string DomainName
        {
            get
            {
                return m_domainName;
            }
            protected set
            {
                if (m_domainName != value)
                {
                    m_domainName = value;
                    IsModified = true;
                }
            }
        }

        public bool IsDomain
        {
            get
            {
                return m_isDomain;
            }
            protected set
            {
                if (m_isDomain != value)
                {
                    m_isDomain = value;
                    IsModified = true;
                }
            }
        }

        public DateTime LastModDate
        {
            get
            {
                return m_lastModDate;
            }
            protected set
            {
                if (m_lastModDate != value)
                {
                    m_lastModDate = value;
                    IsModified = true;
                }
            }
        }

        public bool LastModDateSpecified
        {
            get
            {
                return m_lastModDateSpecified;
            }
            protected set
            {
                if (m_lastModDateSpecified != value)
                {
                    m_lastModDateSpecified = value;
                    IsModified = true;
                }
            }
        }

        public long Id
        {
            get
            {
                return m_id;
            }
            protected set
            {
                if (m_id != value)
                {
                    m_id = value;
                    IsModified = true;
                }
            }
        }

        public AttributeList Attributes
        {
            get
            {
                return m_attributes;
            }
            // Collection setters do not set IsModified themselves. A non-null list is passed to
            // InitializeProperty through the field, while null simply drops the list.
            protected set
            {
                if (m_attributes != value)
                {
                    m_attributes = value;
                    if (value != null)
                    {
                        InitializeProperty("Attributes", ref m_attributes);
                    }
                }
            }
        }

        public CategoryParameterList Parameters
        {
            get
            {
                return m_parameters;
            }
            protected set
            {
                if (m_parameters != value)
                {
                    m_parameters = value;
                    if (value != null)
                    {
                        InitializeProperty("Parameters", ref m_parameters);
                    }
                }
            }
        }

        public LocalizedStringList DisplayNames
        {
            get
            {
                // Created on first read, so code in this class reads DisplayNames rather than the
                // field.
                if (m_displayNames == null)
                {
                    InitializeProperty("DisplayNames", ref m_displayNames);
                }
                return m_displayNames;
            }
        }

        public CategoryList SubCategories
        {
            get
            {
                return m_subCategories;
            }
            protected set
            {
                if (m_subCategories != value)
                {
                    m_subCategories = value;
                    if (value != null)
                    {
                        // The new list receives the current RootCategoryList so nested categories
                        // can find their icons. If RootCategoryList is still null at this point,
                        // its setter passes the list down later.
                        InitializeProperty("SubCategories", ref m_subCategories);
                        m_subCategories.RootCategoryList = RootCategoryList;
                    }
                }
            }
        }

        public CCServerProxies.Cache.Objects.FamilyRefs FamilyRef
        {
            get
            {
                return m_familyRef;
            }
            protected set
            {
                if (m_familyRef != value)
                {
                    m_familyRef = value;
                    if (value != null)
                    {
                        InitializeProperty("FamilyRef", ref m_familyRef);
                    }
                }
            }
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Client-side keys are derived the same way as Key, so both client shapes of one category
        /// map to the same cache string.
        /// </summary>
        public static string GetKeyFromClient(CCServerProxies.Content.Category obj)
        {
            return GetKeyFromClient(obj.InternalName);
        }

        public static string GetKeyFromClient(CCServerProxies.Content.TOCCategory obj)
        {
            return GetKeyFromClient(obj.InternalName);
        }

        public static string GetKeyFromClient(Guid internalName)
        {
            return internalName.ToString();
        }
        #endregion

        #region IPartialObjectConversion
        public bool ToClient(string lang, byte requestState, out CCServerProxies.Content.Category category, out byte missingState)
        {
            OnVisit();
            category = null;
            // Until the state check below runs, every requested flag counts as missing, so an
            // early false tells the caller to fetch the whole request.
            missingState = requestState;
            CCServerProxies.Content.Value displayName;
            // A pending refresh, or no display name for lang, makes the whole entry unusable; at
            // this point missingState still equals requestState.
            if (IsRefreshRequired || !DisplayNames.ToClient(lang, out displayName))
            {
                return false;
            }
            if (!HasState(requestState))
            {
                // Narrows missingState to what GetMissingState reports for this request, so the
                // caller can fetch just that part.
                missingState = GetMissingState(requestState);
                return false;
            }
            // Determine what state we can respond with
            missingState = GetMissingState(requestState);
            if (missingState != STAT_NONE)
            {
                // Never send partial back to client
                return false;
            }

            // From here on missingState is STAT_NONE. Any later false, such as a missing icon or a
            // failed nested conversion, therefore comes back with nothing reported missing.
            category = new CCServerProxies.Content.Category();
            category.InternalName = InternalName;
            category.DisplayName1 = displayName.Value1;
            // Guid.Empty is sent as null, which mirrors FromClient ignoring a null or empty id.
            category.DisplayNameId = (DisplayNameId == Guid.Empty) ? null : DisplayNameId.ToString();
            category.DomainName = DomainName;
            category.Id = Id;
            category.IsDomain = IsDomain;
            category.LastModDate = LastModDate;
            category.LastModDateSpecified = LastModDateSpecified;
            category.Revision = RevisionId;
            byte[] iconBytes;
            // The icon is looked up by Key in the list shared through RootCategoryList. A category
            // without a loadable icon is never returned.
            CategoryIcon icon = RootCategoryList.CategoryIcons.Find(Key);
            if (icon == null)
            {
                return false;
            }
            if (icon.LoadIcon(out iconBytes))
            {
                // The client format carries the icon bytes as Base64 text; FromClient decodes them
                // back.
                category.Icon = Convert.ToBase64String(iconBytes);
            }
            else
            {
                return false;
            }

            if (CacheUtil.HasState(requestState, STAT_ATTRIBUTES))
            {
                // When the part is requested but nothing is stored, the client gets an empty
                // array, not null. FromClient stores null when the client sent an empty array.
                if (Attributes == null)
                {
                    category.Attributes = new CategoryAttribute[0];
                }
                else if (!Attributes.ToClient(out category.Attributes))
                {
                    return false;
                }
            }
            else
            {
                // Always return empty array for attributes if it was not requested to make life
                // easier on the client
                category.Attributes = new CategoryAttribute[0];
            }

            // Parameter flags are numbered differently, so the request is translated.
            // STAT_NONTOCPARAM (1) is always included, plus CategoryParameter.STAT_DISPLAYNAMES
            // (4) when this request has STAT_DISPLAYNAMES (32). For example, a request of 2 | 8 |
            // 32 = 42 becomes 1 | 4 = 5 for each parameter.
            byte requestParamsState = Objects.CategoryParameter.STAT_NONTOCPARAM;
            if (CacheUtil.HasState(requestState, STAT_DISPLAYNAMES))
            {
                // Copies every stored language into DisplayName, in addition to the lang value
                // already placed in DisplayName1.
                if (!DisplayNames.ToClient(out category.DisplayName, true))
                {
                    return false;
                }
                requestParamsState |= Objects.CategoryParameter.STAT_DISPLAYNAMES;
            }

            if (CacheUtil.HasState(requestState, STAT_PARAMETERS))
            {
                if (Parameters == null)
                {
                    category.CategoryParameter = new CCServerProxies.Content.CategoryParameter[0];
                }
                else if (!Parameters.ToClient(lang, requestParamsState, out category.CategoryParameter, true))
                {
                    return false;
                }
            }
            else
            {
                // Always return empty array for parameters if it was not requested to make life
                // easier on the client
                category.CategoryParameter = new CCServerProxies.Content.CategoryParameter[0];
            }

            // Subcategories receive the same requestState, so the requested parts apply at every
            // level of the tree. A part missing anywhere in the tree fails the whole result.
            if (CacheUtil.HasState(requestState, STAT_SUBCATEGORIES))
            {
                if (SubCategories == null)
                {
                    category.Subcategories = new CCServerProxies.Content.Category[0];
                }
                else if (!SubCategories.ToClient(lang, requestState, out category.Subcategories, true))
                {
                    return false;
                }
            }
            else
            {
                // Always return empty array for subcategories if it was not requested to make life
                // easier on the client
                category.Subcategories = new CCServerProxies.Content.Category[0];
            }

            return true;
        }

        public void FromClient(string lang, CCServerProxies.Content.Category category, byte state)
        {
            OnVisit();
            BeginUpdate();
            // If a refresh is pending, the old flags are dropped and only what this load brings is
            // kept. Otherwise the new flags are merged with those already cached.
            if (IsRefreshRequired)
            {
                SetState(state);
            }
            else
            {
                AddState(state);
            }
            // Cleared at the start, so the entry counts as fresh once this method completes.
            IsRefreshRequired = false;
            InternalName = category.InternalName;
            // A null or empty id leaves the cached DisplayNameId as it was. A malformed id makes
            // new Guid throw FormatException partway through the update.
            if (!String.IsNullOrEmpty(category.DisplayNameId))
            {
                DisplayNameId = new Guid(category.DisplayNameId);
            }
            DomainName = category.DomainName;
            Id = category.Id;
            IsDomain = category.IsDomain;
            LastModDate = category.LastModDate;
            LastModDateSpecified = category.LastModDateSpecified;
            RevisionId = category.Revision;
            // The icon record is built from the Id and InternalName just assigned above, so those
            // assignments must come first. Key likewise now reflects the client's InternalName.
            CCServerProxies.Content.CategoryIcon clientIcon = new CCServerProxies.Content.CategoryIcon();
            if (category.Icon != null)
            {
                // Convert.FromBase64String throws FormatException on invalid text. A null Icon
                // leaves the record's byte array unset.
                clientIcon.Icon = Convert.FromBase64String(category.Icon);
            }
            clientIcon.Id = Id;
            clientIcon.InternalName = InternalName;
            // The lock stops this find, create and add sequence from interleaving with other code
            // that locks the same shared list.
            lock (RootCategoryList.CategoryIcons)
            {
                // Check if the icon already exists and if it is valid. If not add/replace the icon
                CategoryIcon existingIcon = RootCategoryList.CategoryIcons.Find(Key);
                if (existingIcon == null)
                {
                    existingIcon = RootCategoryList.CategoryIcons.CreateObject(Key);
                    RootCategoryList.CategoryIcons.Add(existingIcon);
                    existingIcon.FromClient(clientIcon);
                }
                else if (!existingIcon.IsIconValid(clientIcon))
                {
                    existingIcon.FromClient(clientIcon);
                }
            }
            if (CacheUtil.HasState(state, STAT_ATTRIBUTES))
            {
                // A null or empty client array stores null rather than an empty list; ToClient
                // turns that back into an empty array.
                if (category.Attributes != null && category.Attributes.Length > 0)
                {
                    if (Attributes == null)
                    {
                        Attributes = new AttributeList();
                    }
                    Attributes.FromClient(category.Attributes);
                }
                else
                {
                    Attributes = null;
                }
                AddState(STAT_ATTRIBUTES);
            }
            if (CacheUtil.HasState(state, STAT_PARAMETERS))
            {
                // Same flag translation as in ToClient: 1, plus 4 when display names were
                // requested.
                byte requestedState = CCServerProxies.Cache.Objects.CategoryParameter.STAT_NONTOCPARAM;

                if (CacheUtil.HasState(state, STAT_DISPLAYNAMES))
                {
                    requestedState |= CCServerProxies.Cache.Objects.CategoryParameter.STAT_DISPLAYNAMES;
                    AddState(STAT_DISPLAYNAMES);
                }

                if (category.CategoryParameter != null && category.CategoryParameter.Length > 0)
                {
                    if (Parameters == null)
                    {
                        Parameters = new CategoryParameterList();
                    }
                    Parameters.FromClient(lang, category.CategoryParameter, requestedState, true);
                }
                else
                {
                    Parameters = null;
                }
                AddState(STAT_PARAMETERS);
            }
            if (CacheUtil.HasState(state, STAT_SUBCATEGORIES))
            {
                if (category.Subcategories != null && category.Subcategories.Length > 0)
                {
                    if (SubCategories == null)
                    {
                        SubCategories = new CategoryList();
                    }
                    // Subcategories get the unmodified state, so nested categories record the same
                    // flags as this one.
                    SubCategories.FromClient(lang, category.Subcategories, state, true);
                }
                else
                {
                    SubCategories = null;
                }
                AddState(STAT_SUBCATEGORIES);
            }
            // With STAT_DISPLAYNAMES, the client's full multi-language list is loaded. Otherwise
            // only DisplayName1 is stored, under lang.
            if (CacheUtil.HasState(state, STAT_DISPLAYNAMES))
            {
                DisplayNames.FromClient(category.DisplayName, true);
            }
            else
            {
                CCServerProxies.Content.Value value = new CCServerProxies.Content.Value();
                value.lang = lang;
                value.Value1 = category.DisplayName1;
                DisplayNames.FromClient(lang, value);
            }

            EndUpdate();
        }
        #endregion

        #region IMultiLanguageObjectConversion
        public bool ToClient(string lang, out CCServerProxies.Content.TOCCategory category)
        {
            OnVisit();
            category = null;
            CCServerProxies.Content.Value displayName;

            // Only STAT_TOCCAT is checked, and fields filled only by the detailed FromClient, such
            // as Id and DomainName, are not sent in this shape.
            if ( !HasState(STAT_TOCCAT) ||
                  IsRefreshRequired ||
                  !DisplayNames.ToClient(lang, out displayName)
                )
            {
                return false;
            }

            category = new CCServerProxies.Content.TOCCategory();
            category.DisplayName = displayName.Value1;
            category.Hidden = Hidden;
            category.HiddenSpecified = HiddenSpecified;
            category.InternalName = InternalName;
            category.Library = LibraryId;
            category.Mnemonic = Mnemonic;
            category.RevisionId = RevisionId;
            category.SpecialAuthoring = SpecialAuthoring;
            category.VersionTime = VersionTime;

            // Missing nested data is sent as an empty array, while a failure in any nested list
            // fails the whole category.
            if (SubCategories == null)
            {
                category.SubCategories = new CCServerProxies.Content.TOCCategory[0];
            }
            else if (!SubCategories.ToClient(lang, out category.SubCategories, true))
            {
                return false;
            }

            if (Parameters == null)
            {
                category.Parameters = new CCServerProxies.Content.TOCCategoryParameter[0];
            }
            else if (!Parameters.ToClient(lang, out category.Parameters, true))
            {
                return false;
            }

            if (FamilyRef == null)
            {
                category.Families = new CCServerProxies.Content.TOCFamilyRef[0];
            }
            else if (!FamilyRef.ToClient(out category.Families))
            {
                return false;
            }

            return true;
        }

        public void FromClient(string lang, CCServerProxies.Content.TOCCategory category)
        {
            OnVisit();
            BeginUpdate();
            // As in the detailed FromClient, a pending refresh resets the flags, here to
            // STAT_TOCCAT alone, which discards any detailed flags. Otherwise STAT_TOCCAT is
            // merged in.
            if (IsRefreshRequired)
            {
                SetState(STAT_TOCCAT);
            }
            else
            {
                AddState(STAT_TOCCAT);
            }
            IsRefreshRequired = false;
            // This shape carries a single display name, which is stored for lang only.
            CCServerProxies.Content.Value displayName = new CCServerProxies.Content.Value();
            displayName.lang = lang;
            displayName.Value1 = category.DisplayName;
            DisplayNames.FromClient(lang, displayName);
            Hidden = category.Hidden;
            HiddenSpecified = category.HiddenSpecified;
            InternalName = category.InternalName;
            LibraryId = category.Library;
            Mnemonic = category.Mnemonic;
            RevisionId = category.RevisionId;
            SpecialAuthoring = category.SpecialAuthoring;
            VersionTime = category.VersionTime;

            // Each nested collection follows the same rule. A non-empty client array is loaded
            // into the existing list or a new one, while null or empty drops the list so ToClient
            // later sends an empty array.
            if (category.SubCategories != null && category.SubCategories.Length > 0)
            {
                if (SubCategories == null)
                {
                    SubCategories = new CategoryList();
                }
                SubCategories.FromClient(lang, category.SubCategories, true);
            }
            else
            {
                SubCategories = null;
            }

            if (category.Parameters != null && category.Parameters.Length > 0)
            {
                if (Parameters == null)
                {
                    Parameters = new CategoryParameterList();
                }
                Parameters.FromClient(lang, category.Parameters, true);
            }
            else
            {
                Parameters = null;
            }

            if (category.Families != null && category.Families.Length > 0)
            {
                if (FamilyRef == null)
                {
                    FamilyRef = new FamilyRefs();
                }
                FamilyRef.FromClient(category.Families);
            }
            else
            {
                FamilyRef = null;
            }

            EndUpdate();
        }
        #endregion
    }
}
