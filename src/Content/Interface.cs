/*
 * Every content operation a client can make on a library: library info and revision, families with
 * their aspect blobs, derived-family links, category domains and trees, property lookups, searches
 * and tables of contents. Most methods take the caller's SecurityContext and name the library by
 * its name; GetMergedTableOfContents takes numeric library ids instead, and GetReadOnly takes no
 * context. Aspect data travels as byte arrays beside the FamilyAspect entries, matched by
 * position. MarkChangedLibraries gets an implementation from
 * ContentServiceMethods.ProviderInterface and compares GetTableOfContentsVersion with a cached
 * revision to decide which libraries to refresh.
 */
using System;
using System.Xml;
using CCServerProxies.Security;

namespace CCServerProxies.Content
{
	//Summary
	// The content provider: the desktop one reads the library databases on this machine, the
	// remote one asks the content server at the context's RemoteHost.
	//
	internal interface Interface
	{
		/// <summary>
		/// Guid.Empty for an unknown library in the desktop provider.
		/// </summary>
		Guid GetLibraryId(SecurityContext secCtxt, string libName);
		LibraryInfo GetLibraryInfo(SecurityContext secCtxt, string libName);
		LibraryInfo UpdateLibraryInfo(SecurityContext secCtxt, string libName, LibraryInfo libInfo);
		/// <summary>
		/// The desktop provider returns false for an unknown library.
		/// </summary>
		bool GetReadOnly(string libName);
		/// <summary>
		/// Clears the dirty mark of every family in the library; the revisions stay as they are.
		/// </summary>
		void CompleteUpdate(SecurityContext secCtxt, string libName);
		/// <summary>
		/// The library's RevisionId, so any change to the library changes it.
		/// </summary>
		Guid GetTableOfContentsVersion(SecurityContext secCtxt, string libName);
		/// <summary>
		/// The number of dirty families, which CompleteUpdate resets to zero.
		/// </summary>
		int NeedsUpdate(SecurityContext secCtxt, string libName);
		TableOfContents GetTableOfContents2(SecurityContext secCtxt, string libName, string lang);
		TableOfContents GetMergedTableOfContents(SecurityContext secCtxt, string lang, long[] libIds);
		void InvalidateCache(SecurityContext secCtxt);
		/// <summary>
		/// The desktop provider compares revisions on the calling thread and marks changed cached
		/// libraries for refresh.
		/// </summary>
		void TryToUpdateRemoteLibs(SecurityContext secCtxt, IntPtr hWndForAsyncMsg, string[] libNames);

		/// <summary>
		/// srcLibraryId -1 means the family has no source; aspects[i] is stored with
		/// aspectBlobs[i].
		/// </summary>
		void AddFamily(SecurityContext secCtxt, string libName, string lang, Guid moniker, long srcLibraryId, Guid srcMoniker, Guid srcRevisionId, bool srcActive, FamilyAspect[] aspects, byte[][] aspectBlobs);
		void AddFamilyFromLibrary(SecurityContext secCtxt, string libName, string lang, Guid moniker, Guid srcLibraryMoniker, Guid srcMoniker, Guid srcRevisionId, bool srcActive, FamilyAspect[] aspects, byte[][] aspectBlobs);
		/// <summary>
		/// A revisionId of Guid.Empty is replaced by a new one; the family must already exist.
		/// </summary>
		void UpdateFamily(SecurityContext secCtxt, string libName, string strLanguage, Guid moniker, Guid revisionId, FamilyAspect[] aspects, byte[][] aspectBlobs);
		void DeleteFamily(SecurityContext secCtxt, string libName, Guid idObject);
		Family AddDerivedFamily(SecurityContext secCtxt, string destLibName, long srcLibID, Guid srcFamilyGuid);
		Family GetFamilyByMoniker(SecurityContext secCtx, string libName, Guid moniker);
		Family[] GetAllDirtyFamilies(SecurityContext secCtxt, string libraryName);
		/// <summary>
		/// Guid.Empty unless strType names the family type and the family exists.
		/// </summary>
		Guid GetObjectVersion(SecurityContext secCtxt, string libName, Guid idObject, string strTypeNamespace, string strType);

		void AddFamilyAspect(SecurityContext secCtxt, string libName, Guid internalName, Guid revisionId, string aspect, string index, string format, byte[] data);
		Family DeleteFamilyAspect(SecurityContext secCtxt, string libName, Guid familyID, Guid revisionID, string aspectID, string index);
		/// <summary>
		/// data is null and the result null when nothing matches.
		/// </summary>
		FamilyAspect GetFamilyAspect(SecurityContext secCtxt, string libName, Guid familyId, string aspectName, string index, out byte[] data);
		FamilyAspect[] GetFamilyAspects(SecurityContext secCtxt, string libName, Guid idObject, string[] aspectNames, out byte[][] data);
		FamilyAspect[] GetAllFamilyAspects(SecurityContext secCtxt, string libName, Guid familyId, out byte[][] datas);
		/// <summary>
		/// One result per moniker, in the order given.
		/// </summary>
		FamilyAspect[] GetFamilyAspectsByMonikers(SecurityContext secCtxt, string libName, Guid[] monikers, string aspectName, out byte[][] datas);
		/// <summary>
		/// The desktop provider leaves out the FamilyIndex aspect and lists each name once.
		/// </summary>
		string[] GetFamilyAspectNamesByMoniker(SecurityContext secCtxt, string libName, Guid idObject, string strTypeNamespace, string strTypeName, string strDataNamespace);
		string[] GetFamilyAspectIndexNamesByMoniker(SecurityContext secCtxt, string libName, Guid idObject, string strTypeNamespace, string strTypeName, string strDataNamespace, string strDataAspect);

		/// <summary>
		/// Families without a link are left out, so the result is not aligned with the monikers.
		/// </summary>
		DerivedFamilyLink[] GetDerivedFamilyLinksByFamilyMonikers(SecurityContext secCtx, string libraryName, Guid[] familyMonikers);
		DerivedFamilyLink UpdateDerivedFamilyLink(SecurityContext secCtx, string libraryName, Guid familyGuid, long srcLibID, Guid srcRevision, bool active);
		void DeleteDerivedFamilyLink(SecurityContext secCtxt, string libName, Guid moniker);

		/// <summary>
		/// A SearchResult element with SearchType 2 and one Family child per match.
		/// </summary>
		XmlNode SearchFullText(SecurityContext secCtxt, string libName, ContentQuery query);
		/// <summary>
		/// A SearchResult element with SearchType 1; each Family child lists its matching Row ids.
		/// </summary>
		XmlNode Search(SecurityContext secCtxt, string libName, ContentQuery query, bool recurse);

		Domain[] GetCategoryDomains(SecurityContext secCtxt, string libName);
		/// <summary>
		/// Returns the domain's id; an existing domain keeps its id and takes the new hidden flag.
		/// </summary>
		long AddCategoryDomain(SecurityContext secCtxt, string libName, string domainName, bool hidden);
		CategoryIcon[] FindCategoryIcons(SecurityContext secCtxt, string libName, Guid[] categoryIds);
		void AddCategory(SecurityContext secCtxt, string libName, string domainName, Category cat, Guid parentCatName);
		void AddCategories(SecurityContext secCtxt, string libName, string domainName, Category[] cats);
		Category GetCategory(SecurityContext secCtxt, string libName, string domainName, string categoryName, string strLanguage, bool getParams, bool getSubcats, bool getAttributes);
		Category[] GetCategories(SecurityContext secCtxt, string libName, string strDomain, string strLanguage);
		void DeleteCategory(SecurityContext secCtxt, string libName, string strDomain, string categoryName);
		/// <summary>
		/// A null displayNames, icon or attributes leaves the stored value unchanged.
		/// </summary>
		void UpdateCategory(SecurityContext secCtxt, string libName, string strDomain, Guid internalName, Value[] displayNames, string icon, CategoryAttribute[] attributes);
		void AddCategoryParameter(SecurityContext secCtxt, string libName, string domainName, Guid internalName, CategoryParameter param);
		void DeleteCategoryParameter(SecurityContext secCtxt, string libName, string domainName, Guid internalName, Guid paramInternalName);

		/// <summary>
		/// The three arrays must have the same length; entry i pairs familyMonikers[i], rowIds[i]
		/// and paramMonikers[i].
		/// </summary>
		CategoryParameterValue[] GetFamilyRowCatParams(SecurityContext secCtx, string libraryName, Guid[] familyMonikers, string[] rowIds, Guid[] paramMonikers, string language);
		string[] GetFamilyPropertyValues(SecurityContext secCtx, string libName, Guid[] familyIds, Guid[] props, string lang);
		Guid[] GetCategoryParametersByCategory(SecurityContext secCtx, string libName, Guid categoryId, bool allCategoryParameters);
		Guid[] GetCategoryParametersByParameter(SecurityContext secCtx, string libName, Guid parameterId);
		string[] GetCategoryParameterPropertyValues(SecurityContext secCtx, string libName, Guid[] catParamIds, Guid[] props, string lang);
		Guid[] GetCategoriesByFamily(SecurityContext secCtx, string libName, Guid familyId);
		/// <summary>
		/// A null filter or one with no standards organizations passes every family.
		/// </summary>
		Guid[] GetFamiliesByCategory(SecurityContext secCtx, string libName, Guid categoryId, DBFilter filter);
		Guid GetParentCategory(SecurityContext secCtx, string libName, Guid categoryId);
		Guid[] GetAllFamilies(SecurityContext secCtx, string libName);
		Guid[] GetCategoryRoots(SecurityContext secCtxt, string libName, DBFilter filter);
		Guid[] GetCategoriesByParent(SecurityContext secCtxt, string libName, Guid parentCat, bool recursive, DBFilter filter);
		string[] GetCategoryPropertyValues(SecurityContext secCtxt, string libName, Guid[] catIds, Guid[] propIds, string lang);
		/// <summary>
		/// treeType is 0 for nested paths from the roots or 1 for a flat list; any other value
		/// throws.
		/// </summary>
		string GetCategoryTreeByFamily(SecurityContext secCtxt, string libName, Guid family, int treeType, string lang);
	}
}
