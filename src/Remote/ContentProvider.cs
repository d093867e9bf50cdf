/*
 * Forwards each content call to the server by naming the method as a string and passing its
 * arguments in order, then reads the reply array. Element 0 holds the return value, and for the
 * aspect readers element 1 holds the out data. The casts are unboxing or reference casts, so a
 * reply of another type throws InvalidCastException instead of being converted. The class holds no
 * state. Two members never reach the server: GetReadOnly throws, and TryToUpdateRemoteLibs marks
 * libraries through the desktop provider.
 */
using System;
using System.Xml;
using CCServerProxies.Content;
using CCServerProxies.Security;

namespace CCServerProxies.Remote
{
	//Summary
	// The content service of the content server at the context's RemoteHost: each call is sent
	// to the server, and its answer, or its error as an exception, comes back.
	//
	public class ContentProvider : Content.Interface
	{
		/// <summary>
		/// Each call returns a new instance; the class has no state, so instances are
		/// interchangeable.
		/// </summary>
		internal static Content.Interface Factory()
		{
			return new ContentProvider();
		}

		public Guid GetLibraryId(SecurityContext secCtxt, string libName)
		{
			// The method name is a plain string with no compile-time check, so renaming the
			// interface member leaves this string as it was.
			return (Guid)Protocol.Call(secCtxt, typeof(Content.Interface), "GetLibraryId", libName)[0];
		}

		public LibraryInfo GetLibraryInfo(SecurityContext secCtxt, string libName)
		{
			return (LibraryInfo)Protocol.Call(secCtxt, typeof(Content.Interface), "GetLibraryInfo", libName)[0];
		}

		public LibraryInfo UpdateLibraryInfo(SecurityContext secCtxt, string libName, LibraryInfo libInfo)
		{
			// libInfo goes out, and the LibraryInfo in reply[0] is returned; nothing here changes
			// the caller's object.
			return (LibraryInfo)Protocol.Call(secCtxt, typeof(Content.Interface), "UpdateLibraryInfo", libName, libInfo)[0];
		}

		/// <summary>
		/// Every call throws, so this member never reaches the server.
		/// </summary>
		public bool GetReadOnly(string libName)
		{
			// There is no context here, so no host to ask.
			throw new NotSupportedException("GetReadOnly");
		}

		public void CompleteUpdate(SecurityContext secCtxt, string libName)
		{
			// The reply is discarded; only an exception from the call reaches the caller.
			Protocol.Call(secCtxt, typeof(Content.Interface), "CompleteUpdate", libName);
		}

		public Guid GetTableOfContentsVersion(SecurityContext secCtxt, string libName)
		{
			return (Guid)Protocol.Call(secCtxt, typeof(Content.Interface), "GetTableOfContentsVersion", libName)[0];
		}

		public int NeedsUpdate(SecurityContext secCtxt, string libName)
		{
			// (int) unboxes, so the reply must hold a boxed int; a boxed long would throw here
			// rather than narrow.
			return (int)Protocol.Call(secCtxt, typeof(Content.Interface), "NeedsUpdate", libName)[0];
		}

		public TableOfContents GetTableOfContents2(SecurityContext secCtxt, string libName, string lang)
		{
			return (TableOfContents)Protocol.Call(secCtxt, typeof(Content.Interface), "GetTableOfContents2", libName, lang)[0];
		}

		public TableOfContents GetMergedTableOfContents(SecurityContext secCtxt, string lang, long[] libIds)
		{
			// There is no library name here: lang comes first, and the ids array follows it whole.
			return (TableOfContents)Protocol.Call(secCtxt, typeof(Content.Interface), "GetMergedTableOfContents", lang, libIds)[0];
		}

		public void InvalidateCache(SecurityContext secCtxt)
		{
			// Only the context is sent; this class itself holds nothing to clear.
			Protocol.Call(secCtxt, typeof(Content.Interface), "InvalidateCache");
		}

		public void TryToUpdateRemoteLibs(SecurityContext secCtxt, IntPtr hWndForAsyncMsg, string[] libNames)
		{
			// Handled on this machine: the names go to
			// Desktop.ContentProvider.MarkChangedLibraries with the same context, and no server
			// call is made.
			Desktop.ContentProvider.MarkChangedLibraries(secCtxt, libNames);
		}

		public void AddFamily(SecurityContext secCtxt, string libName, string lang, Guid moniker, long srcLibraryId, Guid srcMoniker, Guid srcRevisionId, bool srcActive, FamilyAspect[] aspects, byte[][] aspectBlobs)
		{
			// The source library is given by its long Id. AddFamilyFromLibrary below gives it by
			// Guid instead and is sent under its own name.
			Protocol.Call(secCtxt, typeof(Content.Interface), "AddFamily", libName, lang, moniker, srcLibraryId, srcMoniker, srcRevisionId, srcActive, aspects, aspectBlobs);
		}

		public void AddFamilyFromLibrary(SecurityContext secCtxt, string libName, string lang, Guid moniker, Guid srcLibraryMoniker, Guid srcMoniker, Guid srcRevisionId, bool srcActive, FamilyAspect[] aspects, byte[][] aspectBlobs)
		{
			// aspects and aspectBlobs go out as two separate arguments, in the order given.
			Protocol.Call(secCtxt, typeof(Content.Interface), "AddFamilyFromLibrary", libName, lang, moniker, srcLibraryMoniker, srcMoniker, srcRevisionId, srcActive, aspects, aspectBlobs);
		}

		public void UpdateFamily(SecurityContext secCtxt, string libName, string strLanguage, Guid moniker, Guid revisionId, FamilyAspect[] aspects, byte[][] aspectBlobs)
		{
			// Same argument pattern as AddFamily, with revisionId in place of the source fields;
			// no reply is read.
			Protocol.Call(secCtxt, typeof(Content.Interface), "UpdateFamily", libName, strLanguage, moniker, revisionId, aspects, aspectBlobs);
		}

		public void DeleteFamily(SecurityContext secCtxt, string libName, Guid idObject)
		{
			Protocol.Call(secCtxt, typeof(Content.Interface), "DeleteFamily", libName, idObject);
		}

		public Family AddDerivedFamily(SecurityContext secCtxt, string destLibName, long srcLibID, Guid srcFamilyGuid)
		{
			// The source library is given by Id and the family by Guid; the created Family is
			// taken from the first reply element.
			return (Family)Protocol.Call(secCtxt, typeof(Content.Interface), "AddDerivedFamily", destLibName, srcLibID, srcFamilyGuid)[0];
		}

		public Family GetFamilyByMoniker(SecurityContext secCtx, string libName, Guid moniker)
		{
			return (Family)Protocol.Call(secCtx, typeof(Content.Interface), "GetFamilyByMoniker", libName, moniker)[0];
		}

		public Family[] GetAllDirtyFamilies(SecurityContext secCtxt, string libraryName)
		{
			return (Family[])Protocol.Call(secCtxt, typeof(Content.Interface), "GetAllDirtyFamilies", libraryName)[0];
		}

		public Guid GetObjectVersion(SecurityContext secCtxt, string libName, Guid idObject, string strTypeNamespace, string strType)
		{
			// strTypeNamespace and strType go out after the object id, in that order.
			return (Guid)Protocol.Call(secCtxt, typeof(Content.Interface), "GetObjectVersion", libName, idObject, strTypeNamespace, strType)[0];
		}

		public void AddFamilyAspect(SecurityContext secCtxt, string libName, Guid internalName, Guid revisionId, string aspect, string index, string format, byte[] data)
		{
			Protocol.Call(secCtxt, typeof(Content.Interface), "AddFamilyAspect", libName, internalName, revisionId, aspect, index, format, data);
		}

		public Family DeleteFamilyAspect(SecurityContext secCtxt, string libName, Guid familyID, Guid revisionID, string aspectID, string index)
		{
			// Unlike the other deletes here, this one returns a Family from the reply.
			return (Family)Protocol.Call(secCtxt, typeof(Content.Interface), "DeleteFamilyAspect", libName, familyID, revisionID, aspectID, index)[0];
		}

		public FamilyAspect GetFamilyAspect(SecurityContext secCtxt, string libName, Guid familyId, string aspectName, string index, out byte[] data)
		{
			// The whole reply is kept so both of its elements can be read.
			object[] reply = Protocol.Call(secCtxt, typeof(Content.Interface), "GetFamilyAspect", libName, familyId, aspectName, index);
			// The out parameter is assigned before the return, as C# requires; a failed cast here
			// throws before anything is returned.
			data = (byte[])reply[1];
			return (FamilyAspect)reply[0];
		}

		public FamilyAspect[] GetFamilyAspects(SecurityContext secCtxt, string libName, Guid idObject, string[] aspectNames, out byte[][] data)
		{
			object[] reply = Protocol.Call(secCtxt, typeof(Content.Interface), "GetFamilyAspects", libName, idObject, aspectNames);
			// data is the byte[][] at index 1, and the aspects are the array at index 0.
			data = (byte[][])reply[1];
			return (FamilyAspect[])reply[0];
		}

		public FamilyAspect[] GetAllFamilyAspects(SecurityContext secCtxt, string libName, Guid familyId, out byte[][] datas)
		{
			// The same two-part reply as GetFamilyAspects, without a list of aspect names.
			object[] reply = Protocol.Call(secCtxt, typeof(Content.Interface), "GetAllFamilyAspects", libName, familyId);
			datas = (byte[][])reply[1];
			return (FamilyAspect[])reply[0];
		}

		public FamilyAspect[] GetFamilyAspectsByMonikers(SecurityContext secCtxt, string libName, Guid[] monikers, string aspectName, out byte[][] datas)
		{
			// Several family monikers with one aspect name; the reply has the same two parts.
			object[] reply = Protocol.Call(secCtxt, typeof(Content.Interface), "GetFamilyAspectsByMonikers", libName, monikers, aspectName);
			datas = (byte[][])reply[1];
			return (FamilyAspect[])reply[0];
		}

		public string[] GetFamilyAspectNamesByMoniker(SecurityContext secCtxt, string libName, Guid idObject, string strTypeNamespace, string strTypeName, string strDataNamespace)
		{
			return (string[])Protocol.Call(secCtxt, typeof(Content.Interface), "GetFamilyAspectNamesByMoniker", libName, idObject, strTypeNamespace, strTypeName, strDataNamespace)[0];
		}

		public string[] GetFamilyAspectIndexNamesByMoniker(SecurityContext secCtxt, string libName, Guid idObject, string strTypeNamespace, string strTypeName, string strDataNamespace, string strDataAspect)
		{
			// Sends the arguments of GetFamilyAspectNamesByMoniker with strDataAspect added at the
			// end.
			return (string[])Protocol.Call(secCtxt, typeof(Content.Interface), "GetFamilyAspectIndexNamesByMoniker", libName, idObject, strTypeNamespace, strTypeName, strDataNamespace, strDataAspect)[0];
		}

		public DerivedFamilyLink[] GetDerivedFamilyLinksByFamilyMonikers(SecurityContext secCtx, string libraryName, Guid[] familyMonikers)
		{
			// The monikers go out as one array, and the links come back as one array at index 0.
			return (DerivedFamilyLink[])Protocol.Call(secCtx, typeof(Content.Interface), "GetDerivedFamilyLinksByFamilyMonikers", libraryName, familyMonikers)[0];
		}

		public DerivedFamilyLink UpdateDerivedFamilyLink(SecurityContext secCtx, string libraryName, Guid familyGuid, long srcLibID, Guid srcRevision, bool active)
		{
			// srcRevision and active go out last; the updated link is the first reply element.
			return (DerivedFamilyLink)Protocol.Call(secCtx, typeof(Content.Interface), "UpdateDerivedFamilyLink", libraryName, familyGuid, srcLibID, srcRevision, active)[0];
		}

		public void DeleteDerivedFamilyLink(SecurityContext secCtxt, string libName, Guid moniker)
		{
			Protocol.Call(secCtxt, typeof(Content.Interface), "DeleteDerivedFamilyLink", libName, moniker);
		}

		public XmlNode SearchFullText(SecurityContext secCtxt, string libName, ContentQuery query)
		{
			// The query object goes out as it is, and the answer is taken as an XmlNode.
			return (XmlNode)Protocol.Call(secCtxt, typeof(Content.Interface), "SearchFullText", libName, query)[0];
		}

		public XmlNode Search(SecurityContext secCtxt, string libName, ContentQuery query, bool recurse)
		{
			// The same as SearchFullText, with the recurse flag added after the query.
			return (XmlNode)Protocol.Call(secCtxt, typeof(Content.Interface), "Search", libName, query, recurse)[0];
		}

		public Domain[] GetCategoryDomains(SecurityContext secCtxt, string libName)
		{
			return (Domain[])Protocol.Call(secCtxt, typeof(Content.Interface), "GetCategoryDomains", libName)[0];
		}

		public long AddCategoryDomain(SecurityContext secCtxt, string libName, string domainName, bool hidden)
		{
			// (long) unboxes, so the new domain's number must come back as a boxed long.
			return (long)Protocol.Call(secCtxt, typeof(Content.Interface), "AddCategoryDomain", libName, domainName, hidden)[0];
		}

		public CategoryIcon[] FindCategoryIcons(SecurityContext secCtxt, string libName, Guid[] categoryIds)
		{
			return (CategoryIcon[])Protocol.Call(secCtxt, typeof(Content.Interface), "FindCategoryIcons", libName, categoryIds)[0];
		}

		public void AddCategory(SecurityContext secCtxt, string libName, string domainName, Category cat, Guid parentCatName)
		{
			Protocol.Call(secCtxt, typeof(Content.Interface), "AddCategory", libName, domainName, cat, parentCatName);
		}

		public void AddCategories(SecurityContext secCtxt, string libName, string domainName, Category[] cats)
		{
			// The whole array goes out in one call, not one call per category.
			Protocol.Call(secCtxt, typeof(Content.Interface), "AddCategories", libName, domainName, cats);
		}

		public Category GetCategory(SecurityContext secCtxt, string libName, string domainName, string categoryName, string strLanguage, bool getParams, bool getSubcats, bool getAttributes)
		{
			// The flags go out after the language, in the order getParams, getSubcats,
			// getAttributes.
			return (Category)Protocol.Call(secCtxt, typeof(Content.Interface), "GetCategory", libName, domainName, categoryName, strLanguage, getParams, getSubcats, getAttributes)[0];
		}

		public Category[] GetCategories(SecurityContext secCtxt, string libName, string strDomain, string strLanguage)
		{
			return (Category[])Protocol.Call(secCtxt, typeof(Content.Interface), "GetCategories", libName, strDomain, strLanguage)[0];
		}

		public void DeleteCategory(SecurityContext secCtxt, string libName, string strDomain, string categoryName)
		{
			Protocol.Call(secCtxt, typeof(Content.Interface), "DeleteCategory", libName, strDomain, categoryName);
		}

		public void UpdateCategory(SecurityContext secCtxt, string libName, string strDomain, Guid internalName, Value[] displayNames, string icon, CategoryAttribute[] attributes)
		{
			// displayNames, icon and attributes travel together in a single call.
			Protocol.Call(secCtxt, typeof(Content.Interface), "UpdateCategory", libName, strDomain, internalName, displayNames, icon, attributes);
		}

		public void AddCategoryParameter(SecurityContext secCtxt, string libName, string domainName, Guid internalName, CategoryParameter param)
		{
			Protocol.Call(secCtxt, typeof(Content.Interface), "AddCategoryParameter", libName, domainName, internalName, param);
		}

		public void DeleteCategoryParameter(SecurityContext secCtxt, string libName, string domainName, Guid internalName, Guid paramInternalName)
		{
			Protocol.Call(secCtxt, typeof(Content.Interface), "DeleteCategoryParameter", libName, domainName, internalName, paramInternalName);
		}

		public CategoryParameterValue[] GetFamilyRowCatParams(SecurityContext secCtx, string libraryName, Guid[] familyMonikers, string[] rowIds, Guid[] paramMonikers, string language)
		{
			// Four arrays and a language go out in this order, and the values come back as one
			// array.
			return (CategoryParameterValue[])Protocol.Call(secCtx, typeof(Content.Interface), "GetFamilyRowCatParams", libraryName, familyMonikers, rowIds, paramMonikers, language)[0];
		}

		public string[] GetFamilyPropertyValues(SecurityContext secCtx, string libName, Guid[] familyIds, Guid[] props, string lang)
		{
			return (string[])Protocol.Call(secCtx, typeof(Content.Interface), "GetFamilyPropertyValues", libName, familyIds, props, lang)[0];
		}

		public Guid[] GetCategoryParametersByCategory(SecurityContext secCtx, string libName, Guid categoryId, bool allCategoryParameters)
		{
			return (Guid[])Protocol.Call(secCtx, typeof(Content.Interface), "GetCategoryParametersByCategory", libName, categoryId, allCategoryParameters)[0];
		}

		public Guid[] GetCategoryParametersByParameter(SecurityContext secCtx, string libName, Guid parameterId)
		{
			return (Guid[])Protocol.Call(secCtx, typeof(Content.Interface), "GetCategoryParametersByParameter", libName, parameterId)[0];
		}

		public string[] GetCategoryParameterPropertyValues(SecurityContext secCtx, string libName, Guid[] catParamIds, Guid[] props, string lang)
		{
			return (string[])Protocol.Call(secCtx, typeof(Content.Interface), "GetCategoryParameterPropertyValues", libName, catParamIds, props, lang)[0];
		}

		public Guid[] GetCategoriesByFamily(SecurityContext secCtx, string libName, Guid familyId)
		{
			return (Guid[])Protocol.Call(secCtx, typeof(Content.Interface), "GetCategoriesByFamily", libName, familyId)[0];
		}

		public Guid[] GetFamiliesByCategory(SecurityContext secCtx, string libName, Guid categoryId, DBFilter filter)
		{
			// filter goes out unchanged; no filtering is done in this class.
			return (Guid[])Protocol.Call(secCtx, typeof(Content.Interface), "GetFamiliesByCategory", libName, categoryId, filter)[0];
		}

		public Guid GetParentCategory(SecurityContext secCtx, string libName, Guid categoryId)
		{
			// Unboxing a null reply to Guid throws NullReferenceException here.
			return (Guid)Protocol.Call(secCtx, typeof(Content.Interface), "GetParentCategory", libName, categoryId)[0];
		}

		public Guid[] GetAllFamilies(SecurityContext secCtx, string libName)
		{
			return (Guid[])Protocol.Call(secCtx, typeof(Content.Interface), "GetAllFamilies", libName)[0];
		}

		public Guid[] GetCategoryRoots(SecurityContext secCtxt, string libName, DBFilter filter)
		{
			return (Guid[])Protocol.Call(secCtxt, typeof(Content.Interface), "GetCategoryRoots", libName, filter)[0];
		}

		public Guid[] GetCategoriesByParent(SecurityContext secCtxt, string libName, Guid parentCat, bool recursive, DBFilter filter)
		{
			// recursive and filter go out after the parent category's Guid.
			return (Guid[])Protocol.Call(secCtxt, typeof(Content.Interface), "GetCategoriesByParent", libName, parentCat, recursive, filter)[0];
		}

		public string[] GetCategoryPropertyValues(SecurityContext secCtxt, string libName, Guid[] catIds, Guid[] propIds, string lang)
		{
			return (string[])Protocol.Call(secCtxt, typeof(Content.Interface), "GetCategoryPropertyValues", libName, catIds, propIds, lang)[0];
		}

		public string GetCategoryTreeByFamily(SecurityContext secCtxt, string libName, Guid family, int treeType, string lang)
		{
			// treeType is an int sent as it is, and the tree comes back as a string.
			return (string)Protocol.Call(secCtxt, typeof(Content.Interface), "GetCategoryTreeByFamily", libName, family, treeType, lang)[0];
		}
	}
}
