using System;
using CCServerProxies.KnowledgeLibrary;
using CCServerProxies.Content;
using CCServerProxies.Cache.Objects;
using CCServerProxies.Cache.Base;
using CCServerProxies.Security;
using System.Collections.Generic;
using System.Threading;
using CCServerProxies.Cache.Utils;
using System.IO;
using Category = CCServerProxies.Cache.Objects.Category;
using CategoryIcon = CCServerProxies.Cache.Objects.CategoryIcon;
using Family = CCServerProxies.Cache.Objects.Family;
using Library = CCServerProxies.Cache.Objects.Library;

namespace CCServerProxies.Cache
{
	/// <summary>
	/// Caches content-library information per server host. Only one host's list is kept at a time:
	/// asking for a different host clears the map.
	/// </summary>
	class CacheManager
	{
		#region Static Functions
		/// <summary>
		/// Tries the cached library list first and then asks the server by guid. Only a result with
		/// exactly one match counts.
		/// </summary>
		public static string GetLibNameByGuid(SecurityContext secCtxt, Guid libGuid)
		{
			LibraryList libList = null;

			try
			{
				CCServerProxies.KnowledgeLibrary.KnowledgeLibrary[] libs = null;

				if (GetLibraryList(secCtxt, out libList))
				{
					Library cacheLib = libList.FindLibraryByGuid(libGuid);

					// Check if the information is cached
					if (cacheLib != null)
						return cacheLib.LibraryName;
				}

				// either the library guid or the cache was not found

				// fall back to query the server
				libs = KnowledgeLibraryServiceMethods.FindKnowledgeLibraries(
					secCtxt, new Guid[] { libGuid }, KnowledgeLibraryServiceMethods.CurrentPartitionId
				);

				if (libs != null && libs.Length == 1)
					return libs[0].Name;

				return null;
			}
			finally
			{
				// Runs even when GetLibraryList was never called or returned null, and that is why
				// ReleaseLibraryList accepts null.
				ReleaseLibraryList(libList);
			}
		}
		#endregion

		#region Library List Functions
		/// <summary>
		/// On success the caller holds the list's monitor and must hand it back through
		/// ReleaseLibraryList. A timeout of -1 waits forever, so false is not expected in practice.
		/// </summary>
		public static bool GetLibraryList(SecurityContext secCtx, out LibraryList libList)
		{
			lock (m_libraryListMap)
			{
				libList = null;
				// Opening a new host drops every other host's list, so two hosts used in turn
				// rebuild their caches each time.
				if (!m_libraryListMap.TryGetValue(secCtx.RemoteHost, out libList)) {
					m_libraryListMap.Clear();
					libList = new LibraryList(secCtx.RemoteHost);
					m_libraryListMap.Add(secCtx.RemoteHost, libList);
				}
			}

			// The map lock is released before the list lock is taken, so a list may be dropped
			// from the map while a caller still holds it.
			if (!Monitor.TryEnter(libList, CacheUtil.LOCKTIMEOUT))
				return false;

			return true;
		}

		/// <summary>
		/// Exceptions from Monitor.Exit are ignored so that a list not held by this thread, such as
		/// one whose fetch failed, can still be passed in.
		/// </summary>
		public static void ReleaseLibraryList(LibraryList libList)
		{
			if (libList != null)
			{
				try
				{
					Monitor.Exit(libList);
				}
				catch // eat the exception
				{ }
			}
		}

		/// <summary>
		/// Returns the cached entry without contacting the server and without locking the library
		/// itself.
		/// </summary>
		public static bool GetLibraryFromCache(SecurityContext secCtx, string libName, out Objects.Library lib)
		{
			lib = null;

			LibraryList libList;

			if (!GetLibraryList(secCtx, out libList))
				return false;

			lib = libList.Find(Library.GetKeyFromClient(libName));
			ReleaseLibraryList(libList);

			return lib != null;
		}

		/// <summary>
		/// On true the library's monitor is held and must be released with ReleaseLibrary. Any
		/// failure while fetching from the server is ignored, and the state check below then
		/// decides.
		/// </summary>
		public static bool GetLibrary(SecurityContext secCtx, string libName, out Objects.Library lib)
		{
			lib = null;

			LibraryList libList;

			if (!GetLibraryList(secCtx, out libList))
				return false;

			try
			{
				// Get the library from the cache
				lib = libList.Find(Library.GetKeyFromClient(libName));

				// If the library wasn't cached or we want fresh data, then query the server for the library
				if (lib == null || !lib.HasState(Library.STAT_NONTOCLIB))
				{
					LibraryInfo libInfo = ContentServiceMethods.ProviderInterface(secCtx).GetLibraryInfo(secCtx, libName);

					// Requested library exists
					if (libInfo != null)
					{
						// batch the library updates on the library list
						libList.BeginUpdate();

						// add the new library entry into our cache
						if (lib == null)
						{
							lib = libList.CreateObject(Library.GetKeyFromClient(libName));
							libList.Add(lib);
						}
						else
							lib.CheckRevision(libInfo.RevisionId);

						lib.FromClient(libInfo);
						libList.EndUpdate();
					}
				}
			}
			catch // eat the exceptions
			{ }

			if (lib != null)
			{
				// if the state is not valid or if we can't acquire the lock, then set lib to null
				if (!lib.HasState(Library.STAT_NONTOCLIB) || !Monitor.TryEnter(lib, CacheUtil.LOCKTIMEOUT))
				{
					libList.Remove(lib.Key);
					lib = null;
				}
			}

			ReleaseLibraryList(libList);

			// Return true if we found our library
			return (lib != null);
		} // GetLibrary()

		public static void ReleaseLibrary(Library library)
		{
			if (library != null)
			{
				try
				{
					Monitor.Exit(library);
				}
				catch // eat the exception
				{ }
			}
		}

		/// <summary>
		/// Times are milliseconds held in 32 bits, so they wrap after about 49.7 days. A negative
		/// diff is treated as due. For example, now 500 and last check 4294967000 gives a negative
		/// diff, so a check is made.
		/// </summary>
		private static bool IsCheckRequired(VersionedCacheObject obj)
		{
			int diff = (int)(CacheUtil.GetCurrentTime() - obj.LastRevisionCheckTime);

			// Revision check required when the current time is earlier than the last check time,
			// i.e. diff is negative and when the interval has passed
			return (diff < 0 || diff >= CacheUtil.RevisionCheckInterval);
		}

		/// <summary>
		/// Retrieves the library and checks if it is valid
		/// if the library no longer exists it is removed from the cache
		/// </summary>
		/// <param name="secCtx">Security context</param>
		/// <param name="obj">Library retrieved from the cache, can be null</param>
		/// <returns>Cache update ticket</returns>
		public static CacheUpdateTicket CheckLibraryRevision(SecurityContext secCtx, Objects.Library obj)
		{
			if (obj == null)
				return null;

			// only check the revision if the check interval has passed
			if (IsCheckRequired(obj))
			{
				Guid revId;

				try
				{
					revId = ContentServiceMethods.ProviderInterface(secCtx).GetTableOfContentsVersion(secCtx, obj.LibraryName);
				}
				catch
				{
					// Any failure is treated as the library being gone, so a temporary server
					// error also removes it from the cache.
					revId = Guid.Empty;
				}

				// Check if the library doesn't exist in the CMService then remove the library from the cache
				if (revId == Guid.Empty)
				{
					LibraryList libList;
					if (GetLibraryList(secCtx, out libList))
					{
						// The caller's obj stays usable, but it is no longer in the list.
						libList.Remove(obj.Key);
						ReleaseLibraryList(libList);
					}
					return null;
				}

				obj.CheckRevision(revId);
			}

			// everything looks OK, create a ticket and return value
			CacheUpdateTicket ticket = new CacheUpdateTicket();
			ticket.SetLibrary(obj);

			return ticket;
		} // CheckLibraryRevision()

		/// <summary>
		/// Returns a ticket with no family when the family is not cached. Null means the library or
		/// the key is not usable, or the family was removed.
		/// </summary>
		public static CacheUpdateTicket CheckFamilyRevision(SecurityContext secCtx, Objects.Library lib, Guid familyKey, out Family obj)
		{
			obj = null;

			if (lib == null)
				return null;

			if (familyKey == Guid.Empty)
				return null;

			CacheUpdateTicket ticket = new CacheUpdateTicket();
			ticket.SetLibrary(lib);

			// first retrieve the family if available
			obj = lib.Families.Find(Family.GetKeyFromClient(familyKey));

			// check if the family is available
			if (obj == null)
				return ticket;

			// check if a refresh was requested for the family or the check interval has passed
			// if the revision of the family was not checked recently and the library revision is current,
			// then just return success with the current cache values
			// but avoid retrieving the current family revisions
			if ((obj.IsRefreshRequired && obj.IsServerClientRevisionEqual()) ||
				(IsCheckRequired(obj) && IsCheckRequired(lib)))
			{
				Guid familyRev;

				try
				{
					familyRev = ContentServiceMethods.ProviderInterface(secCtx).GetObjectVersion(secCtx,
																								  lib.LibraryName,
																								  familyKey,
																								  CacheUtil.LIBRARY_URI,
																								  CacheUtil.FAMILY_TYPE);
				}
				catch
				{
					familyRev = Guid.Empty;
				}

				// if family doesn't exist in the CMService then delete it from the cache
				if (familyRev == Guid.Empty)
				{
					// Remove the family from the library
					lib.Families.Remove(obj.Key);
					return null;
				}

				// check if revision mismatch has occurred
				// if everything is fine then go ahead and ask cachelist to check the revision
				obj.CheckRevision(familyRev);

				// log the family if logging is enabled
				LogFamily(lib, familyKey);
			}

			ticket.SetFamily(obj);

			return ticket;
		} // CheckFamilyRevision()

		public static CacheUpdateTicket CheckFamilyRevisions(SecurityContext secCtx, Objects.Library lib, Guid[] familyKeys, out Family[] objs)
		{
			CacheUpdateTicket ticket = CheckLibraryRevision(secCtx, lib);

			if (ticket == null)
			{
				objs = null;
				return null;
			}

			// populate the families from the library
			objs = new Family[familyKeys.Length];
			for (int i = 0; i < familyKeys.Length; ++i)
				objs[i] = lib.Families.Find(Family.GetKeyFromClient(familyKeys[i]));

			// Writes every key, including ones not found in the cache.
			LogFamily(lib, familyKeys);

			return ticket;
		} // CheckFamilyRevisions()

		public static CacheUpdateTicket CheckCategoryRevision(SecurityContext secCtx, Objects.Library lib, Guid categoryKey, out Category obj)
		{
			CacheUpdateTicket ticket = CheckLibraryRevision(secCtx, lib);

			if (ticket == null)
			{
				obj = null;
				return null;
			}

			obj = lib.Categories.RecursiveFind(Category.GetKeyFromClient(categoryKey));

			return ticket;
		} // CheckCategoryRevision()

		public static CacheUpdateTicket CheckCategoryRevisions(SecurityContext secCtx, Objects.Library lib, Guid[] categoryKeys, out Category[] objs)
		{
			CacheUpdateTicket ticket = CheckLibraryRevision(secCtx, lib);

			if (ticket == null)
			{
				objs = null;
				return null;
			}

			objs = new Category[categoryKeys.Length];
			for (int i = 0; i < categoryKeys.Length; ++i)
				objs[i] = lib.Categories.RecursiveFind(Category.GetKeyFromClient(categoryKeys[i]));

			return ticket;
		} // CheckCategoryRevisions()

		public static CacheUpdateTicket CheckCategoryIconRevisions(SecurityContext secCtx, Objects.Library lib, Guid[] categoryKeys, out CategoryIcon[] objs)
		{
			CacheUpdateTicket ticket = CheckLibraryRevision(secCtx, lib);

			if (ticket == null)
			{
				objs = null;
				return null;
			}

			// populate the categoryIcons from the library
			objs = new CategoryIcon[categoryKeys.Length];
			for (int i = 0; i < categoryKeys.Length; ++i)
				objs[i] = lib.Categories.CategoryIcons.Find(Category.GetKeyFromClient(categoryKeys[i]));

			return ticket;
		} // CheckCategoryIconRevisions()

		public static bool IsLibraryRevisionValid(CacheUpdateTicket ticket, Objects.Library lib)
		{
			return ticket.IsLibRevValid(lib);
		}

		/// <summary>
		/// A missing category is created empty only while the ticket still matches, so a library
		/// refreshed in between gets no entries from old data.
		/// </summary>
		public static bool IsCategoryRevisionValid(Guid categoryKey, Objects.Library lib, CacheUpdateTicket ticket, out Category category)
		{
			if (!ticket.IsLibRevValid(lib))
			{
				category = null;
				return false;
			}

			category = lib.Categories.RecursiveFind(Category.GetKeyFromClient(categoryKey));
			if (category == null)
			{
				// we make sure the library rev id is still the same, so we could add the item to the category list for sure
				category = lib.Categories.CreateObject(Category.GetKeyFromClient(categoryKey));
				lib.Categories.Add(category);
			}

			return true;
		} // IsCategoryRevisionValid()

		public static bool IsFamilyRevisionValid(Guid familyKey, Objects.Library lib, CacheUpdateTicket ticket, out Family family)
		{
			family = lib.Families.Find(Family.GetKeyFromClient(familyKey));
			bool getFamily;

			if (family == null)
			{
				getFamily = ticket.IsLibRevValid(lib);
				if (getFamily)
				{
					// we make sure the library rev id is still the same, so we could add the item to the family list for sure
					family = lib.Families.CreateObject(Family.GetKeyFromClient(familyKey));
					lib.Families.Add(family);
				}
			}
			else
				getFamily = ticket.IsFamRevValid(family) || ticket.IsLibRevValid(lib);

			return getFamily;
		} // IsFamilyRevisionValid()

		public static bool IsFamilyRevisionsValid(Guid[] familyKeys, Objects.Library lib, CacheUpdateTicket ticket, out Family[] families)
		{
			if (!ticket.IsLibRevValid(lib))
			{
				families = null;
				return false;
			}

			families = new Family[familyKeys.Length];
			lib.Families.BeginUpdate();
			for (int i = 0; i < familyKeys.Length; ++i)
			{
				string key = Family.GetKeyFromClient(familyKeys[i]);

				// Do not return empty guid families
				if (key != Guid.Empty.ToString())
				{
					families[i] = lib.Families.Find(key);
					if (families[i] == null)
					{
						families[i] = lib.Families.CreateObject(key);
						lib.Families.Add(families[i]);
					}
				}
			} // for
			lib.Families.EndUpdate();

			return true;
		} // IsFamilyRevisionsValid()

		public static bool IsCategoryIconRevisionsValid(Guid[] categoryKeys, Objects.Library lib, CacheUpdateTicket ticket, out CategoryIcon[] categoryIcons)
		{
			if (!ticket.IsLibRevValid(lib))
			{
				categoryIcons = null;
				return false;
			}

			categoryIcons = new CategoryIcon[categoryKeys.Length];
			for (int i = 0; i < categoryKeys.Length; ++i)
			{
				string key = Category.GetKeyFromClient(categoryKeys[i]);
				categoryIcons[i] = lib.Categories.CategoryIcons.Find(key);
				if (categoryIcons[i] == null)
				{
					categoryIcons[i] = lib.Categories.CategoryIcons.CreateObject(Category.GetKeyFromClient(categoryKeys[i]));
					lib.Categories.CategoryIcons.Add(categoryIcons[i]);
				}
			}

			return true;
		} // IsCategoryIconRevisionsValid()

		public static bool IsCategoryRevisionsValid(CCServerProxies.Content.Category[] cats, Objects.Library lib, CacheUpdateTicket ticket, out Category[] categories)
		{
			if (!ticket.IsLibRevValid(lib))
			{
				categories = null;
				return false;
			}

			categories = new Category[cats.Length];
			for (int i = 0; i < cats.Length; i++)
			{
				categories[i] = lib.Categories.RecursiveFind(Category.GetKeyFromClient(cats[i]));
				if (categories[i] == null)
				{
					categories[i] = lib.Categories.CreateObject(Category.GetKeyFromClient(cats[i]));
					lib.Categories.Add(categories[i]);
				}
			}

			return true;
		} // IsCategoryRevisionsValid()

		/// <summary>
		/// Only sets a flag. The next read or check decides what happens with it.
		/// </summary>
		public static void InvalidateLibrary(SecurityContext secCtxt, string libName)
		{
			LibraryList libList;

			if (GetLibraryList(secCtxt, out libList))
			{
				string key = Library.GetKeyFromClient(libName);

				Objects.Library lib = libList.Find(key);
				if (lib != null)
					lib.IsRefreshRequired = true;

				ReleaseLibraryList(libList);
			}
		} // InvalidateLibrary()

		public static void InvalidateFamily(SecurityContext secCtxt, string libName, Guid familyId)
		{
			Objects.Library lib;

			if (GetLibrary(secCtxt, libName, out lib))
			{
				Family fam = lib.Families.Find(Family.GetKeyFromClient(familyId));
				if (fam != null)
					fam.IsRefreshRequired = true;

				ReleaseLibrary(lib);
			}
		} // InvalidateFamily()

		/// <summary>
		/// Logging is on only when FamilyLogFile is set. Each call opens the file to append and
		/// closes it again.
		/// </summary>
		private static void LogFamily(Objects.Library lib, Guid familyKey)
		{
			string fileName = CacheUtil.FamilyLogFile;

			if (!string.IsNullOrEmpty(fileName))
			{
				using (StreamWriter sw = new StreamWriter(fileName, true))
				{
					sw.WriteLine("{0},{1}", lib.LibraryName, familyKey.ToString());
				}
			}
		}

		private static void LogFamily(Objects.Library lib, Guid[] familyKeys)
		{
			string fileName = CacheUtil.FamilyLogFile;

			if (!string.IsNullOrEmpty(fileName))
			{
				using (StreamWriter sw = new StreamWriter(fileName, true))
				{
					foreach (Guid key in familyKeys)
						sw.WriteLine("{0},{1}", lib.LibraryName, key.ToString());
				}
			}
		}
		#endregion

		#region Protected Static Members
		/// <summary>
		/// Keyed by the remote host. It is also used as the lock for its own changes.
		/// </summary>
		protected static Dictionary<string, LibraryList> m_libraryListMap = new Dictionary<string, LibraryList>();
		#endregion
	} // class CacheManager
} // namespace CCServerProxies.Cache
