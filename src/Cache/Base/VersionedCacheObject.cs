/*
 * Adds revision tracking to a cache object: the last server revision seen is persisted as a
 * ServerVersion attribute beside ClientVersion, and CheckRevision compares the two to raise or
 * clear the refresh flag.
 */
using System;
using System.Collections.Generic;
using CCServerProxies.Cache.Utils;
namespace CCServerProxies.Cache.Base
{
    abstract class VersionedCacheObject : CacheObject
    {
        /// <summary>
        /// Check and change times come from CacheUtil.GetCurrentTime and are kept in memory only,
        /// never written to the file.
        /// </summary>
        uint m_lastRevisionChangeTime;
        uint m_lastRevisionCheckTime;

        [CacheXmlIgnore]
        public abstract Guid ClientRevision
        {
            get;
            protected set;
        }

        protected Guid m_serverRevision;
        public VersionedCacheObject()
            : base()
        {
        }

        public VersionedCacheObject(string key)
            : base(key)
        {
        }

        [CacheXmlIgnore]
        public uint LastRevisionChangeTime
        {
            get
            {
                return this.m_lastRevisionChangeTime;
            }
        }

        [CacheXmlIgnore]
        public uint LastRevisionCheckTime
        {
            get
            {
                return this.m_lastRevisionCheckTime;
            }
        }

        protected override void ReadAttributes(Dictionary<string, string> attributes)
        {
            string value;
            if (attributes.TryGetValue("ServerVersion", out value))
            {
                this.m_serverRevision = (Guid)CacheUtil.FromXMLString(typeof(Guid), value);
            }
            else
            {
                // A file without ServerVersion resets the revision, while a missing ClientVersion
                // leaves ClientRevision as it was.
                this.m_serverRevision = Guid.Empty;
            }

            if (attributes.TryGetValue("ClientVersion", out value))
            {
                this.ClientRevision = (Guid)CacheUtil.FromXMLString(typeof(Guid), value);
            }
            base.ReadAttributes(attributes);
        }


        protected override void WriteAttribute(ref Dictionary<string, string> attributes)
        {
            base.WriteAttribute(ref attributes);

            if (this.m_serverRevision != Guid.Empty)
            {
                attributes.Add("ServerVersion", CacheUtil.ToXMLString(this.m_serverRevision));
            }

            if (this.ClientRevision != Guid.Empty)
            {
                attributes.Add("ClientVersion", CacheUtil.ToXMLString(this.ClientRevision));
            }
        }

        protected override bool NeedWrite()
        {
            // A known server revision alone is enough to write the file, even with no state held.
            if (this.m_state != CacheObject.STAT_NONE || this.m_serverRevision != Guid.Empty)
            {
                return true;
            }
            return base.NeedWrite();
        }

        public void CheckRevision(Guid serverRevision)
        {
            lock (this.Key)
            {
                this.m_lastRevisionCheckTime = CacheUtil.GetCurrentTime();
                // Loads the persisted revisions first, so the comparison below uses what the file
                // holds.
                this.OnVisit();

                if (serverRevision != this.m_serverRevision)
                {
                    this.m_serverRevision = serverRevision;
                    this.m_lastRevisionChangeTime = this.LastRevisionCheckTime;
                    this.IsModified = true;

                    // Example: stored server A and client A with incoming B give server B and a
                    // refresh; with client Empty no refresh is raised.
                    if (serverRevision != this.ClientRevision && this.ClientRevision != Guid.Empty)
                    {
                        this.IsRefreshRequired = true;
                    }
                }

                // Runs on every check, so once ClientRevision catches up the refresh flag is
                // cleared even if the server revision did not change.
                if (this.m_serverRevision == this.ClientRevision)
                {
                    this.IsRefreshRequired = false;
                }
            }
        }

        public bool IsServerClientRevisionEqual()
        {
            return (this.m_serverRevision == this.ClientRevision);
        }
    }
}
