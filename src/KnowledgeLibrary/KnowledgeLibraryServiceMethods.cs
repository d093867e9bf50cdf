using System;
using CCServerProxies.Security;
using CCServerProxies.Content;


namespace CCServerProxies.KnowledgeLibrary
{
    /// <summary>
    /// Summary description for KnowledgeLibraryServiceMethods.
    /// </summary>
    public class KnowledgeLibraryServiceMethods
    {

        /// <summary>
        /// Reorganized factory based access to KnowledgeLibraryData.  For either thick clients or remote 
        /// service-based clients, this will provide an implementation that will service their needs.
        /// 
        /// The key to how this works is the fact that all of the service method implementations are 
        /// essentially the same.  They immediately create and use the provider for the actual implementation.
        /// 
        /// Alias for creating a new KnowledgeLibraryProvider (remote or local)
        /// This is both shortcut and a reminder that the code that computes the service 
        /// and the code that computes the method implementation are different
        /// </summary>
        private static Interface ProviderInterface( SecurityContext secCtxt )
        {
            // The local provider is built around the caller's security context, while the remote
            // factory takes no arguments, so any other AccessOption goes through the service.
            if (secCtxt.AccessOption == SecurityContext.AccessOptionEnum.IgnoreService)
                return CCServerProxies.Desktop.KnowledgeLibraryProvider.Factory(secCtxt);
            else
                return CCServerProxies.Remote.KnowledgeLibraryProvider.Factory();
        }

        /// <summary>
        /// This private constructor is implemented to prevent stupidity and this class
        /// never gets instantiated.
        /// </summary>
        private KnowledgeLibraryServiceMethods() { }

        /// <summary>
        /// All known partition id's.
        /// </summary>
        public static string AI11PartitionId
        {
            // The first partition keeps its short name, and every later one is named by year, so
            // an id can't be built from the property number; AI12 maps to "AI2008".
            get { return "AI11"; }
        }
        public static string AI12PartitionId
        {
            get { return "AI2008"; }
        }
        public static string AI13PartitionId
        {
            get { return "AI2009"; }
        }
        public static string AI14PartitionId
        {
            get { return "AI2010"; }
        }
        public static string AI15PartitionId
        {
            get { return "AI2011"; }
        }
        public static string AI16PartitionId
        {
            get { return "AI2012"; }
        }
        public static string AI17PartitionId
        {
            get { return "AI2013"; }
        }
        public static string AI18PartitionId
        {
            get { return "AI2014"; }
        }
        public static string AI19PartitionId
        {
            get { return "AI2015"; }
        }
        public static string AI20PartitionId
        {
            get { return "AI2016"; }
        }
        public static string AI21PartitionId
        {
            get { return "AI2017"; }
        }
        public static string AI22PartitionId
        {
            get { return "AI2018"; }
        }
        public static string AI23PartitionId
        {
            get { return "AI2019"; }
        }

        public static string AI24PartitionId
        {
            get { return "AI2020"; }
        }
        public static string AI25PartitionId
        {
            get { return "AI2021"; }
        }
        public static string AI26PartitionId
        {
            get { return "AI2022"; }
        }
        public static string AI27PartitionId
        {
            get { return "AI2023"; }
        }
        public static string AI28PartitionId
        {
            get { return "AI2024"; }
        }
        public static string AI29PartitionId
        {
            get { return "AI2025"; }
        }
        public static string AI30PartitionId
        {
            get { return "AI2026"; }
        }
        public static string AI31PartitionId
        {
            get { return "AI2027"; }
        }
        
        /// <summary>
        /// Only these two need editing when a new partition is added, along with a new AIxx
        /// property; callers that ask for "current" or "previous" move with them.
        /// </summary>
        public static string CurrentPartitionId
        {
            get { return AI31PartitionId; }
        }
        public static string PreviousPartitionId
        {
            get { return AI30PartitionId; }
        }
		
        [Obsolete("use overloaded method that takes a partitionId instead")]
        public static KnowledgeLibrary AddKnowledgeLibrary( SecurityContext secCtxt, string libraryName, Guid libraryGuid)
        {
            // This always throws, so old callers fail straight away rather than creating a library
            // with no partition.
            throw new Exception("Partition required");
        }

        public static void DeleteLibraryById(SecurityContext secCtxt, long libraryId)
        {
            // The provider runs first, so the cache entry is dropped only after the delete returns
            // without throwing; if it throws, the cache keeps the library.
            ProviderInterface(secCtxt).DeleteLibraryById(secCtxt, libraryId);
            Cache.Objects.LibraryList list;
            // When no cache list is available, nothing here needs syncing and the release call is
            // skipped as well.
            if (Cache.CacheManager.GetLibraryList(secCtxt, out list))
            {
                // The cache is searched by id because only the id is known here; the entry is then
                // removed by its own key.
                Cache.Objects.Library lib = list.FindLibraryById(libraryId);
                if (lib != null)
                {
                    list.Remove(lib.Key);
                }

                // The release sits outside the null check, so the list is handed back even when
                // the id isn't cached.
                Cache.CacheManager.ReleaseLibraryList(list);
            }
        }

        public static void DeleteLibraryByName(SecurityContext secCtxt, string libraryName)
        {
            // As with delete by id, the provider call comes before the cache removal.
            ProviderInterface(secCtxt).DeleteLibraryByName(secCtxt, libraryName);
            Cache.Objects.LibraryList list;
            if (Cache.CacheManager.GetLibraryList(secCtxt, out list))
            {
                // The name is converted to the cache's key form before removal, so it matches
                // entries keyed from client names.
                list.Remove(Cache.Objects.Library.GetKeyFromClient(libraryName));
                Cache.CacheManager.ReleaseLibraryList(list);
            }
        }
        /// <summary>
        /// Asks the KnowledgeLibrary to add a new library of the given name to the underlying data store.
        /// The Guid is an identifier that a remote client can use along with the previous information to record
        /// "Where the library came from".  It's up to the application to set up identifiers that can be later
        /// used.
        /// </summary>
        /// <returns>
        /// A KnowledgeLibrary object describing the added library
        /// </returns>
        public static KnowledgeLibrary AddKnowledgeLibrary(SecurityContext secCtxt, string libraryName, System.Guid libraryGuid, string partitionId )
        {
            // Only the provider is called here; the new library reaches the cache through a later
            // find or list call.
            return ProviderInterface(secCtxt).AddKnowledgeLibrary(secCtxt, libraryName, libraryGuid, partitionId);
        }

        /// <summary>
        /// Asks the KnowledgeLibrary to provide all of the KnowledgeLibraries currently registered in the data store
        /// </summary>
        /// <returns>
        /// An Array of  KnowledgeLibrary objects.  There will be one for each registered library
        /// </returns>
        [Obsolete("use overloaded method that takes a partitionId instead")]
        public static KnowledgeLibrary[] GetAllKnowledgeLibraries(SecurityContext secCtxt)
        {

            // Every find or list result goes through ValidateCache, which keeps cached libraries
            // tied to their current ids.
            KnowledgeLibrary[] libraries = ProviderInterface(secCtxt).GetAllKnowledgeLibraries(secCtxt);
            ValidateCache(secCtxt, libraries);
            return libraries;
        }

 		/// <summary>
		/// Asks the KnowledgeLibrary to provide all of the KnowledgeLibraries with the passed-in ids
		/// </summary>
		/// <returns>
		/// An Array of  KnowledgeLibrary objects.  There will be one for each registered library
		/// </returns>
        public static KnowledgeLibrary[] FindKnowledgeLibrariesByIds(SecurityContext secCtxt, long[] ids)
		{
	        KnowledgeLibrary[] libraries = ProviderInterface(secCtxt).FindKnowledgeLibrariesByIds(secCtxt, ids);
            ValidateCache(secCtxt, libraries);
            return libraries;
         }

		/// <summary>
		/// Asks the KnowledgeLibrary to provide all of the KnowledgeLibraries with the passed-in names
		/// </summary>
		/// <returns>
		/// An Array of  KnowledgeLibrary objects.  There will be one for each registered library
		/// </returns>
        public static KnowledgeLibrary[] FindKnowledgeLibrariesByNames(SecurityContext secCtxt, string[] libnames)
		{
    		KnowledgeLibrary[] libraries = ProviderInterface(secCtxt).FindKnowledgeLibrariesByNames(secCtxt, libnames);
            ValidateCache(secCtxt, libraries);
            return libraries;
		}

        /// <summary>
        /// Given a particular partitionId, returns a list of libraries contained within.
        /// </summary>
        /// <param name="secCtxt"></param>
        /// <param name="partitionId"></param>
        /// <returns></returns>
        public static KnowledgeLibrary[] FindKnowledgeLibrariesByPartitionId(SecurityContext secCtxt, string partitionId)
        {
            KnowledgeLibrary[] libraries = ProviderInterface(secCtxt).FindKnowledgeLibrariesByPartitionId(secCtxt, partitionId);
            ValidateCache(secCtxt, libraries);
            return libraries;
        }

        /// <summary>
        /// Find libraries based on guids and partitionId.
        /// </summary>
        /// <param name="secCtxt"></param>
        /// <param name="libraryGuids"></param>
        /// <param name="partitionId"></param>
        /// <returns></returns>
        public static KnowledgeLibrary[] FindKnowledgeLibraries(SecurityContext secCtxt, Guid[] libraryGuids, string partitionId)
        {
            KnowledgeLibrary[] libraries = ProviderInterface(secCtxt).FindKnowledgeLibraries(secCtxt, libraryGuids, partitionId);
            ValidateCache(secCtxt, libraries);
            return libraries;
        }

        /// <summary>
        /// Return a new object listing the various partitions that libraries can be stored in along with
        /// information saying whether each one is active or inactive.
        /// </summary>
        /// <param name="secCtxt">The security context.</param>
        /// <returns>An array of partition info objects.</returns>
        public static LibraryPartition[] GetAllLibraryPartitions(SecurityContext secCtxt)
        {
            // Partitions are not cached, so this always asks the provider.
            return ProviderInterface(secCtxt).GetAllLibraryPartitions(secCtxt);
        }

		public static void AnalyzeDatabase(SecurityContext secCtxt, string libraryName)
		{
			ProviderInterface(secCtxt).AnalyzeDatabase(secCtxt, libraryName);
		}

        public static void VacuumDatabase(SecurityContext secCtxt, string libraryName)
        {
            ProviderInterface(secCtxt).VacuumDatabase(secCtxt, libraryName);
        }

        public static bool SetInternalOption(SecurityContext secCtxt, string key, string value)
        {
        // Unlike the other calls, the security context isn't passed on; it is used only to choose
        // the provider.
        return ProviderInterface(secCtxt).SetInternalOption(key, value);
        }
        

        /// <summary>
        /// Validate that the cache contains the same kllib id as the returned.  If not, then update cache
        /// so if we get a library with the same name, but different id we'll reload correctly.
        /// </summary>
        /// <param name="secCtxt"></param>
        /// <param name="libraries"></param>
        private static void ValidateCache(SecurityContext secCtxt, KnowledgeLibrary[] libraries)
        {
            // A null result from a provider is allowed, and the cache is left unchanged.
            if (libraries == null)
                return;

            foreach (KnowledgeLibrary klib in libraries)
            {
                Cache.Objects.Library library;
                // Libraries missing from the cache are skipped; they are loaded when first asked
                // for.
                if (Cache.CacheManager.GetLibraryFromCache(secCtxt, klib.Name, out library))
                {
                    // The match is by name, so a library that was deleted and recreated under the
                    // same name shows up as an id mismatch.
                    if (klib.Id != library.Id)
                    {
                        // The cached object is refreshed before being invalidated, so later
                        // lookups by name don't go on using the old id.
                        library.FromClient(klib);
                        Cache.CacheManager.InvalidateLibrary(secCtxt, klib.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Wrapper for calling the main provider interface object
        /// </summary>
        /// <param name="secCtxt"></param>
        /// <param name="libraryName"></param>
        public static void MigrateKnowledgeLibrary(SecurityContext secCtxt, string libraryName)
        {
            ProviderInterface( secCtxt ).MigrateKnowledgeLibrary( secCtxt, libraryName );
    }
    }
}
