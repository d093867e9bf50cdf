/*
 * Caches one domain, keyed by its name, and converts it to and from the client Content.Domain.
 * FromClient copies the four scalar fields inside BeginUpdate/EndUpdate and marks the entry
 * complete and fresh; ToClient rebuilds a client object only from such an entry. CategoryRef is
 * created lazily and is not touched by either conversion.
 */
using CCServerProxies.Cache.Base;
using CCServerProxies.Cache.Utils;
using CCServerProxies.Content;
using System;

namespace CCServerProxies.Cache.Objects
{
	internal class Domain : CacheObject,
        ISimpleObjectConversion<CCServerProxies.Content.Domain>
    {
        #region Private member
        private long m_id;
        private string m_name = CacheUtil.EmptyString;
        private bool m_isVisible;
        private Guid m_version;
        private CategoryRefs m_categoryRef;
        #endregion

        #region Constructors
        public Domain(string key)
            : base(key)
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// The key is Name itself, so assigning Key renames the domain. GetKeyFromClient returns
        /// the client's name unchanged to match it.
        /// </summary>
        [CacheXmlIgnore]
        public override string Key
        {
            get
            {
                return Name;
            }
            protected set
            {
                Name = value;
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

        public string Name
        {
            get
            {
                return m_name;
            }
            protected set
            {
                if (m_name != value)
                {
                    m_name = value;
                    IsModified = true;
                }
            }
        }

        public bool IsVisible
        {
            get
            {
                return m_isVisible;
            }
            protected set
            {
                if (m_isVisible != value)
                {
                    m_isVisible = value;
                    IsModified = true;
                }
            }
        }

        public Guid Version
        {
            get
            {
                return m_version;
            }
            protected set
            {
                if (m_version != value)
                {
                    m_version = value;
                    IsModified = true;
                }
            }
        }

        public CategoryRefs CategoryRef
        {
            get
            {
                // Created on first read through InitializeProperty.
                if (m_categoryRef == null)
                {
                    InitializeProperty("CategoryRef", ref m_categoryRef);
                }
                return m_categoryRef;
            }
        }
        #endregion

       
        #region ISimpleObjectConversion
        public bool ToClient(out CCServerProxies.Content.Domain domain)
        {
            OnVisit();
            domain = null;
            // STAT_ALL sets all bits; FromClient always sets it, so the check fails only before the
            // first load.
            if (!HasState(STAT_ALL) ||
                 IsRefreshRequired
               )
            {
                return false;
            }
            domain = new CCServerProxies.Content.Domain();
            domain.Name = Name;
            domain.Id = Id;
            domain.IsVisible = IsVisible;
            domain.Version = Version;

            return true;
        }

        public void FromClient(CCServerProxies.Content.Domain domain)
        {
            OnVisit();
            BeginUpdate();
            // Because Key is Name, a different client name changes this entry's key.
            Name = domain.Name;
            Id = domain.Id;
            IsVisible = domain.IsVisible;
            Version = domain.Version;
            IsRefreshRequired = false;
            // SetState replaces any earlier flags once the fields are in place.
            SetState(STAT_ALL);
            EndUpdate();
        }
        #endregion

        #region Static Methods
        public static string GetKeyFromClient(CCServerProxies.Content.Domain obj)
        {
            return GetKeyFromClient(obj.Name);
        }

        public static string GetKeyFromClient(string domainName)
        {
            return domainName;
        }
        #endregion
    }
}
