/*
 * Caches one category parameter in the same two shapes as categories: the detailed
 * Content.CategoryParameter and the table-of-contents Content.TOCCategoryParameter. Each
 * FromClient copies client fields inside BeginUpdate/EndUpdate, clears IsRefreshRequired and
 * records its shape in the state flags. Each ToClient returns false unless its shape is cached, no
 * refresh is pending and a display name exists for the requested language. Parameters nest:
 * sub-parameters are held in a CategoryParameterList and converted recursively with derived flags,
 * and attributes are held in an AttributeList. Display names in all languages are loaded and
 * returned only when STAT_DISPLAYNAMES is part of the request.
 */
using CCServerProxies.Cache.Base;
using CCServerProxies.Cache.Utils;
using CCServerProxies.Content;
using System;

namespace CCServerProxies.Cache.Objects
{
    internal class CategoryParameter : CacheObject,
        IPartialObjectConversion<CCServerProxies.Content.CategoryParameter>,
        IMultiLanguageObjectConversion<CCServerProxies.Content.TOCCategoryParameter>
    {
        #region Constants
        /// <summary>
        /// Bit flags for this class: 1 is the detailed shape, 2 the table-of-contents shape, and 4
        /// requests all display-name languages. They differ from the Category flags, so Category
        /// translates its requests into these values before calling parameter lists.
        /// </summary>
        public const byte STAT_NONTOCPARAM = 1;
        public const byte STAT_TOCPARAM    = 2;
        public const byte STAT_DISPLAYNAMES = 4;
        #endregion

        #region Private member
        private Guid m_internalName;
        /// <summary>
        /// Guid.Empty stands for no id and is sent to clients as null.
        /// </summary>
        private Guid m_displayNameId = CacheUtil.EmptyGuid;
        private bool m_definitionOnly;
        private bool m_definitionOnlySpecified;
        private bool m_optional;
        private bool m_optionalSpecified;
        private bool m_indexedSearch;
        /// <summary>
        /// ValueType and UnitType are separate. The detailed conversions carry the client's
        /// UnitType in ValueType and take UnitType from the _units attribute. Only the
        /// table-of-contents shape copies both directly.
        /// </summary>
        private string m_valueType = CacheUtil.EmptyString;
        private string m_mnemonic = CacheUtil.EmptyString;
        private string m_unitType = CacheUtil.EmptyString;
        private bool m_valueLocalized;
        private bool m_valueLocalizedSpecified;
        private Guid m_usesDefinition;
        private bool m_usesDefinitionSpecified;
        private string m_appliesToMember = CacheUtil.EmptyString;
        private bool m_repeatable;
        private bool m_repeatableSpecified;
        private bool m_isModifier;
        private bool m_noIndex;
        private AttributeList m_attributes;
        private CategoryParameterList m_parameters;
        private LocalizedStringList m_displayNames;
        #endregion

        #region Constructors
        public CategoryParameter(string key)
            : base(key)
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// Same scheme as Category: Key is derived from InternalName, and new Guid throws
        /// FormatException for a non-GUID key.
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
                InternalName = new Guid(value);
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
                // Like every scalar setter here, this sets IsModified only on an actual change.
                if (m_internalName != value)
                {
                    m_internalName = value;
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

        public bool DefinitionOnly
        {
            get
            {
                return m_definitionOnly;
            }
            protected set
            {
                if (m_definitionOnly != value)
                {
                    m_definitionOnly = value;
                    IsModified = true;
                }
            }
        }

        public bool DefinitionOnlySpecified
        {
            get
            {
                return m_definitionOnlySpecified;
            }
            protected set
            {
                if (m_definitionOnlySpecified != value)
                {
                    m_definitionOnlySpecified = value;
                    IsModified = true;
                }
            }
        }

        public bool Optional
        {
            get
            {
                return m_optional;
            }
            protected set
            {
                if (m_optional != value)
                {
                    m_optional = value;
                    IsModified = true;
                }
            }
        }

        public bool OptionalSpecified
        {
            get
            {
                return m_optionalSpecified;
            }
            protected set
            {
                if (m_optionalSpecified != value)
                {
                    m_optionalSpecified = value;
                    IsModified = true;
                }
            }
        }

        public bool IndexedSearch
        {
            get
            {
                return m_indexedSearch;
            }
            protected set
            {
                if (m_indexedSearch != value)
                {
                    m_indexedSearch = value;
                    IsModified = true;
                }
            }
        }

        public bool ValueLocalized
        {
            get
            {
                return m_valueLocalized;
            }
            protected set
            {
                if (m_valueLocalized != value)
                {
                    m_valueLocalized = value;
                    IsModified = true;
                }
            }
        }

        public bool ValueLocalizedSpecified
        {
            get
            {
                return m_valueLocalizedSpecified;
            }
            protected set
            {
                if (m_valueLocalizedSpecified != value)
                {
                    m_valueLocalizedSpecified = value;
                    IsModified = true;
                }
            }
        }

        public string ValueType
        {
            get
            {
                return m_valueType;
            }
            protected set
            {
                if (m_valueType != value)
                {
                    m_valueType = value;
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

        public string UnitType
        {
            get
            {
                return m_unitType;
            }
            protected set
            {
                if (m_unitType != value)
                {
                    m_unitType = value;
                    IsModified = true;
                }
            }
        }

        public Guid UsesDefinition
        {
            get
            {
                return m_usesDefinition;
            }
            protected set
            {
                if (m_usesDefinition != value)
                {
                    m_usesDefinition = value;
                    IsModified = true;
                }
            }
        }

        public bool UsesDefinitionSpecified
        {
            get
            {
                return m_usesDefinitionSpecified;
            }
            protected set
            {
                if (m_usesDefinitionSpecified != value)
                {
                    m_usesDefinitionSpecified = value;
                    IsModified = true;
                }
            }
        }

        public string AppliesToMember
        {
            get
            {
                return m_appliesToMember;
            }
            protected set
            {
                if (m_appliesToMember != value)
                {
                    m_appliesToMember = value;
                    IsModified = true;
                }
            }
        }

        public bool Repeatable
        {
            get
            {
                return m_repeatable;
            }
            protected set
            {
                if (m_repeatable != value)
                {
                    m_repeatable = value;
                    IsModified = true;
                }
            }
        }

        public bool RepeatableSpecified
        {
            get
            {
                return m_repeatableSpecified;
            }
            protected set
            {
                if (m_repeatableSpecified != value)
                {
                    m_repeatableSpecified = value;
                    IsModified = true;
                }
            }
        }

        public bool IsModifier
        {
            get
            {
                return m_isModifier;
            }
            protected set
            {
                if (m_isModifier != value)
                {
                    m_isModifier = value;
                    IsModified = true;
                }
            }
        }

        public bool NoIndex
        {
            get
            {
                return m_noIndex;
            }
            protected set
            {
                if (m_noIndex != value)
                {
                    m_noIndex = value;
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
            // Null just drops the list; a non-null list goes through InitializeProperty. This
            // setter does not set IsModified.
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
                // Created on first read, so code here reads DisplayNames rather than the field.
                if (m_displayNames == null)
                {
                    InitializeProperty("DisplayNames", ref m_displayNames);
                }
                return m_displayNames;
            }
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Matches Key, so a client parameter of either shape maps to the same cache entry.
        /// </summary>
        public static string GetKeyFromClient(CCServerProxies.Content.CategoryParameter obj)
        {
            return GetKeyFromClient(obj.InternalName);
        }

        public static string GetKeyFromClient(CCServerProxies.Content.TOCCategoryParameter obj)
        {
            return GetKeyFromClient(obj.InternalName);
        }

        public static string GetKeyFromClient(Guid internalname)
        {
            return internalname.ToString();
        }
        #endregion

        #region IPartialObjectConversion
        public bool ToClient(string lang, byte requestState, out CCServerProxies.Content.CategoryParameter param, out byte missingState)
        {
            OnVisit();
            param = null;
            missingState = requestState;
            CCServerProxies.Content.Value displayName;
            // Unlike Category.ToClient, the state check is part of the first test, so a failure
            // there reports the whole requestState as missing.
            if (!HasState(requestState) || IsRefreshRequired || !DisplayNames.ToClient(lang, out displayName))
            {
                return false;
            }

            missingState = GetMissingState(requestState);
            // Past this point missingState is STAT_NONE, so any later false reports nothing
            // missing.
            if (missingState != STAT_NONE)
            {
                return false;
            }
            param = new CCServerProxies.Content.CategoryParameter();
            param.InternalName = InternalName;
            param.BaseParamName = UsesDefinition;
            param.DisplayName1 = displayName.Value1;
            param.DisplayNameId = (DisplayNameId == Guid.Empty) ? null : DisplayNameId.ToString();
            param.isDefOnly = DefinitionOnly;
            param.isLocalizable = ValueLocalized;
            param.isModifier = IsModifier;
            param.isOptional = Optional;
            param.NoIndex = NoIndex;
            // The client's UnitType is filled from ValueType, which is where FromClient stores it.
            param.UnitType = ValueType;

            // Attributes are always sent here, with no flag check as there is in Category. Nothing
            // stored gives an empty array.
            if (Attributes == null)
            {
                param.Attributes = new CategoryAttribute[0];
            }
            else if (!Attributes.ToClient(out param.Attributes))
            {
                return false;
            }
            
            // Sub-parameters get STAT_NONTOCPARAM (1), plus STAT_DISPLAYNAMES (4) when requested.
            // A requestState of 5 passes 5, while 1 or 3 passes 1, so STAT_TOCPARAM is never
            // passed down.
            byte requestedState = CCServerProxies.Cache.Objects.CategoryParameter.STAT_NONTOCPARAM;
            if (CacheUtil.HasState(requestState, STAT_DISPLAYNAMES))
            {
                requestedState |= CCServerProxies.Cache.Objects.CategoryParameter.STAT_DISPLAYNAMES;
            }
            if (Parameters == null)
            {
                param.CategoryParameter1 = new CCServerProxies.Content.CategoryParameter[0];
            }
            else if (!Parameters.ToClient(lang, requestedState, out param.CategoryParameter1, true))
            {
                return false;
            }

            if (CacheUtil.HasState(requestState, STAT_DISPLAYNAMES))
            {
                // All stored languages go into DisplayName only on request; DisplayName1 above
                // already holds the lang value.
                if (!DisplayNames.ToClient(out param.DisplayName, true))
                {
                    return false;
                }
            }

            return true;
        }

        public void FromClient(string lang, CCServerProxies.Content.CategoryParameter param, byte state)
        {
            OnVisit();
            BeginUpdate();
            // The state argument is not what gets recorded. The entry is marked STAT_NONTOCPARAM,
            // replacing the old flags when a refresh was pending, and STAT_DISPLAYNAMES is added
            // below only if state carries it.
            if (IsRefreshRequired)
            {
                SetState(STAT_NONTOCPARAM);
            }
            else
            {
                AddState(STAT_NONTOCPARAM);
            }
            IsRefreshRequired = false;
            InternalName = param.InternalName;
            UsesDefinition = param.BaseParamName;
            // A null or empty id leaves the old one. Malformed id text makes new Guid throw
            // FormatException partway through the update.
            if (!string.IsNullOrEmpty(param.DisplayNameId))
            {
                DisplayNameId = new Guid(param.DisplayNameId);
            }
            DefinitionOnly = param.isDefOnly;
            ValueLocalized = param.isLocalizable;
            IsModifier = param.isModifier;
            Optional = param.isOptional;
            NoIndex = param.NoIndex;
            ValueType = param.UnitType;

            byte paramState = STAT_NONTOCPARAM;
            if (CacheUtil.HasState(state, STAT_DISPLAYNAMES))
            {
                paramState |= STAT_DISPLAYNAMES;
                AddState(STAT_DISPLAYNAMES);
            }

            // Sub-parameters are loaded whatever state asks for; a null or empty array drops the
            // list.
            if (param.CategoryParameter1 != null && param.CategoryParameter1.Length > 0)
            {
                if (Parameters == null)
                {
                    Parameters = new CCServerProxies.Cache.Objects.CategoryParameterList();
                }
                Parameters.FromClient(lang, param.CategoryParameter1, paramState, true);
            }
            else
            {
                Parameters = null;
            }

            string unitType;
            if (param.Attributes != null && param.Attributes.Length > 0)
            {
                if (Attributes == null)
                {
                    Attributes = new CCServerProxies.Cache.Objects.AttributeList();
                }
                Attributes.FromClient(param.Attributes);
                // UnitType comes from the _units attribute. It is reset to empty when that
                // attribute, or the whole attribute array, is absent, so an earlier unit does not
                // survive a reload.
                if (Attributes.Find("_units", out unitType))
                {
                    UnitType = unitType;
                }
                else
                {
                    UnitType = CCServerProxies.Cache.Utils.CacheUtil.EmptyString;
                }
            }
            else
            {
                Attributes = null;
                UnitType = CCServerProxies.Cache.Utils.CacheUtil.EmptyString;
            }

            // With STAT_DISPLAYNAMES the full language list is loaded. Otherwise DisplayName1
            // alone is stored, under lang.
            if (CacheUtil.HasState(state, STAT_DISPLAYNAMES))
            {
                DisplayNames.FromClient(param.DisplayName, true);
            }
            else
            {
                CCServerProxies.Content.Value value = new CCServerProxies.Content.Value();
                value.lang = lang;
                value.Value1 = param.DisplayName1;
                DisplayNames.FromClient(lang, value);
            }
            EndUpdate();
        }
        #endregion

        #region IMultiLanguageObjectConversion
        public bool ToClient(string lang, out CCServerProxies.Content.TOCCategoryParameter param)
        {
            OnVisit();
            param = null;
            CCServerProxies.Content.Value displayName;
            // Requires STAT_TOCPARAM; the detailed flag is not enough, because fields such as
            // AppliesToMember, Mnemonic and Repeatable are set only by the table-of-contents
            // FromClient.
            if (!HasState(STAT_TOCPARAM) || IsRefreshRequired || !DisplayNames.ToClient(lang, out displayName))
            {
                return false;
            }

            param = new CCServerProxies.Content.TOCCategoryParameter();
            param.InternalName = InternalName;
            param.UsesDefinition = UsesDefinition;
            param.DisplayName = displayName.Value1;
            param.DefinitionOnly = DefinitionOnly;
            param.ValueLocalized = ValueLocalized;
            param.Optional = Optional;
            param.UnitType = UnitType;
            param.AppliesToMember = AppliesToMember;
            param.DefinitionOnlySpecified = DefinitionOnlySpecified;
            param.IndexedSearch = IndexedSearch;
            param.Mnemonic = Mnemonic;
            param.OptionalSpecified = OptionalSpecified;
            param.Repeatable = Repeatable;
            param.RepeatableSpecified = RepeatableSpecified;
            param.UsesDefinitionSpecified = UsesDefinitionSpecified;
            param.ValueLocalizedSpecified = ValueLocalizedSpecified;
            param.ValueType = ValueType;

            // No stored sub-parameters gives an empty array, and a failing nested conversion fails
            // this parameter.
            if (Parameters == null)
            {
                param.SubParameters = new CCServerProxies.Content.TOCCategoryParameter[0];
            }
            else if (!Parameters.ToClient(lang, out param.SubParameters, true))
            {
                return false;
            }

            return true;
        }

        public void FromClient(string lang, CCServerProxies.Content.TOCCategoryParameter param)
        {
            OnVisit();
            BeginUpdate();
            // Marks the table-of-contents shape. A pending refresh discards the other flags first.
            if (IsRefreshRequired)
            {
                SetState(STAT_TOCPARAM);
            }
            else
            {
                AddState(STAT_TOCPARAM);
            }
            InternalName = param.InternalName;
            UsesDefinition = param.UsesDefinition;
            CCServerProxies.Content.Value displayName = new CCServerProxies.Content.Value();
            displayName.lang = lang;
            displayName.Value1 = param.DisplayName;
            DisplayNames.FromClient(lang, displayName);
            DefinitionOnly = param.DefinitionOnly;
            ValueLocalized = param.ValueLocalized;
            Optional = param.Optional;
            UnitType = param.UnitType;
            AppliesToMember = param.AppliesToMember;
            DefinitionOnlySpecified = param.DefinitionOnlySpecified;
            IndexedSearch = param.IndexedSearch;
            Mnemonic = param.Mnemonic;
            OptionalSpecified = param.OptionalSpecified;
            Repeatable = param.Repeatable;
            RepeatableSpecified = param.RepeatableSpecified;
            UsesDefinitionSpecified = param.UsesDefinitionSpecified;
            ValueLocalizedSpecified = param.ValueLocalizedSpecified;
            ValueType = param.ValueType;

            if (param.SubParameters != null && param.SubParameters.Length > 0)
            {
                if (Parameters == null)
                {
                    // Fills the null field through InitializeProperty instead of the setter. The
                    // next line dereferences Parameters, so the field must be non-null after this
                    // call.
                    InitializeProperty("Parameters", ref m_parameters);
                }
                Parameters.FromClient(lang, param.SubParameters, true);
            }
            else
            {
                Parameters = null;
            }

            // IsRefreshRequired is cleared only after all fields and sub-parameters are loaded,
            // later than in the detailed FromClient. An exception before this point leaves it set
            // and skips EndUpdate.
            IsRefreshRequired = false;
            EndUpdate();
        }
        #endregion
    }
}
