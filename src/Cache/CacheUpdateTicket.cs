using System;
using CCServerProxies.Cache.Objects;

namespace CCServerProxies.Cache
{
	/// <summary>
    /// Holds information regarding the cache update
    /// </summary>
    class CacheUpdateTicket
    {
		private CCServerProxies.Cache.Objects.Library m_library;
        private Family m_family;
        /// <summary>
        /// These snapshots let a later call find out whether the object was revised after the
        /// ticket was issued.
        /// </summary>
        private long m_libRevChangeTime;
        private long m_familyRevChangeTime;

        /// <summary>
		/// Save info about library in the ticket
        /// </summary>
		/// <param name="lib">Library Object</param>
		public void SetLibrary(CCServerProxies.Cache.Objects.Library lib)
        {
			m_library = lib;
			m_libRevChangeTime = lib.LastRevisionChangeTime;
        }
		
        /// <summary>
        /// Check if the library info in the ticket matches the library passed in
        /// </summary>
		/// <param name="lib">Library Object</param>
		/// <returns>true if the object in the ticket is the same as the parameter</returns>
		public bool IsLibRevValid(CCServerProxies.Cache.Objects.Library lib)
        {
			// if the cache update ticket is not initialized correctly then return false
			if (m_library == null)
				return false;

			// Reference equality, so a library object that was recreated makes the ticket invalid
			// even under the same key.
			return ((lib == m_library) &&
				(m_library.LastRevisionChangeTime == m_libRevChangeTime));
        }

        /// <summary>
        /// Save info about family in the ticket
        /// </summary>
		/// <param name="fam">Family Object</param>
		public void SetFamily(Family fam)
        {
			m_family = fam;
			m_familyRevChangeTime = fam.LastRevisionChangeTime;
        }

        /// <summary>
        /// Check if the family info in the ticket matches the family passed in        
        /// </summary>
		/// <param name="fam">Family Object</param>
		/// <returns>true if the object in the ticket is the same as the parameter</returns>
		public bool IsFamRevValid(Family fam)
        {
			// if the cache update ticket is not initialized correctly then return false
			if (m_family == null)
				return false;

			return ((fam == m_family) &&
				(m_family.LastRevisionChangeTime == m_familyRevChangeTime));
        }
    }
}
