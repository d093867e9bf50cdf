/*
 * Serves the content interface from the knowledge libraries on this machine, each an SQLite
 * database opened by library name for every call. Writes change rows through Execute and then
 * stamp revisions: Touch gives the library a new RevisionId, while TouchFamily and TouchCategory
 * stamp a family or category and then the library. Reads either query a table directly or build a
 * Store, which loads the library info, all categories and their parameters once and then answers
 * tree, filter and family-text questions from memory, reading aspects on demand. A family's
 * categories, properties, rows and display text are parsed from its FamilyIndex and FamilyStrings
 * aspect XML, not taken from table columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Data.Sqlite;
using CCServerProxies.Content;
using CCServerProxies.Security;
using static CCServerProxies.Desktop.KnowledgeLibraryProvider;

namespace CCServerProxies.Desktop
{
	//Summary
	// The content of the knowledge libraries on this machine, kept in each library's own
	// database. Every change to a library gives it a new RevisionId; every change to a family
	// gives the family a new RevisionId and marks it dirty until CompleteUpdate.
	//
	public class ContentProvider : Content.Interface
	{
		/// <summary>
		/// Aspect names; FamilyStrings is stored once per language, with the language as its index
		/// name, and FamilyIndex is read with the index "".
		/// </summary>
		private const string FAMILY_STRINGS = "FamilyStrings";
		private const string FAMILY_INDEX = "FamilyIndex";

		/// <summary>
		/// The provider has no instance fields, so a new one per call carries no state between
		/// calls.
		/// </summary>
		internal static Content.Interface Factory(SecurityContext secCtxt)
		{
			return new ContentProvider();
		}

		#region Database helpers
		/// <summary>
		/// The library's database for a change; an unknown library throws.
		/// </summary>
		private static SqliteConnection OpenForWrite(string libName)
		{
			// A null connection is taken to mean there is no library of that name.
			SqliteConnection conn = OpenLibrary(libName);
			if (conn == null)
				throw new ArgumentException("Unknown library: " + libName);
			return conn;
		}

		/// <summary>
		/// The rows of a query, each as its column values (null for NULL).
		/// </summary>
		private static List<object[]> Rows(SqliteConnection conn, string sql, params object[] args)
		{
			// The whole result is read into memory before the reader and command are disposed, so
			// callers may keep the rows after the connection closes.
			List<object[]> rows = new List<object[]>();
			using (SqliteCommand cmd = Command(conn, sql, args))
			using (SqliteDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
				{
					object[] row = new object[reader.FieldCount];
					reader.GetValues(row);
					// NULL comes back as DBNull; turning it into null lets callers write
					// (string)row[i] and test for null directly.
					for (int i = 0; i < row.Length; i++)
						if (row[i] == DBNull.Value)
							row[i] = null;
					rows.Add(row);
				}
			}
			return rows;
		}

		private static List<object[]> Rows(string libName, string sql, params object[] args)
		{
			// An unknown library reads as no rows instead of throwing, and the connection is
			// closed before the rows are returned.
			using (SqliteConnection conn = OpenLibrary(libName))
				return conn == null ? new List<object[]>() : Rows(conn, sql, args);
		}

		private static Guid ToGuid(object value)
		{
			// Guids are stored as text, and a NULL column becomes Guid.Empty.
			return value == null ? Guid.Empty : new Guid((string)value);
		}

		private static string Now()
		{
			// UTC in the round-trip "o" format, which Store parses back with RoundtripKind.
			return DateTime.UtcNow.ToString("o");
		}

		/// <summary>
		/// A change to the library: it gets a new revision.
		/// </summary>
		private static void Touch(SqliteConnection conn)
		{
			// There is no WHERE clause, so every Info row is updated; readers use only the first
			// one.
			Execute(conn, "UPDATE Info SET RevisionId = $0", Guid.NewGuid().ToString());
		}

		/// <summary>
		/// A change to a family: it gets the revision named, or a new one, and is marked dirty.
		/// </summary>
		private static void TouchFamily(SqliteConnection conn, Guid moniker, Guid revisionId)
		{
			// UpdateFamily and AddFamilyAspect pass the caller's revision through; the add paths
			// pass Guid.Empty and get a fresh Guid.
			Guid revision = revisionId == Guid.Empty ? Guid.NewGuid() : revisionId;
			Execute(conn, "UPDATE Families SET RevisionId = $1, LastChange = $2, Dirty = 1 WHERE InternalName = $0", moniker.ToString(), revision.ToString(), Now());
			Touch(conn);
		}

		private static bool FamilyExists(SqliteConnection conn, Guid moniker)
		{
			// Scalar yields null when there is no row, so any non-null result means the family is
			// there.
			return Scalar(conn, "SELECT 1 FROM Families WHERE InternalName = $0", moniker.ToString()) != null;
		}

		private static SqliteConnection OpenFamily(string libName, Guid moniker)
		{
			SqliteConnection conn = OpenForWrite(libName);
			if (!FamilyExists(conn, moniker))
			{
				// The caller's using block never receives this connection, so it has to be
				// disposed here before throwing.
				conn.Dispose();
				throw new ArgumentException("Unknown family: " + moniker);
			}
			return conn;
		}

		/// <summary>
		/// Null gives null, so the column is written as NULL; UpdateCategory relies on this so that
		/// coalesce keeps the old value.
		/// </summary>
		internal static string ToXml<T>(T obj)
		{
			if (obj == null)
				return null;
			StringWriter writer = new StringWriter();
			new XmlSerializer(typeof(T)).Serialize(writer, obj);
			return writer.ToString();
		}

		/// <summary>
		/// Expects the stored XML string; a NULL column gives default(T), and callers swap in an
		/// empty array where they need one.
		/// </summary>
		internal static T FromXml<T>(object xml)
		{
			if (xml == null)
				return default(T);
			return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader((string)xml));
		}

		/// <summary>
		/// A null array counts as a mismatch. For example, 3 category ids with 2 property ids throw
		/// before any lookup is made.
		/// </summary>
		private static void CheckPairs(int count, params Array[] others)
		{
			foreach (Array other in others)
				if (other == null || other.Length != count)
					throw new ArgumentException("The arrays differ in length");
		}
		#endregion

		#region Library
		public Guid GetLibraryId(SecurityContext secCtxt, string libName)
		{
			// Reads the full Info row only to take its id.
			LibraryInfo info = GetLibraryInfo(secCtxt, libName);
			return info == null ? Guid.Empty : info.LibraryId;
		}

		/// <summary>
		/// The column order fixes the indexes ToLibraryInfo reads; Store uses the same query on its
		/// own connection.
		/// </summary>
		private const string INFO_QUERY = "SELECT LibraryId, LibraryName, DisplayName, DefaultLanguage, DisplayVersion, Icon, ReadOnly, RevisionId, SupportsFullText, Attributes FROM Info";

		public LibraryInfo GetLibraryInfo(SecurityContext secCtxt, string libName)
		{
			return ToLibraryInfo(Rows(libName, INFO_QUERY));
		}

		private static LibraryInfo ToLibraryInfo(List<object[]> rows)
		{
			// No row means an unknown library or an empty Info table; either way there is no info.
			if (rows.Count == 0)
				return null;
			object[] row = rows[0];
			LibraryInfo info = new LibraryInfo();
			info.LibraryId = ToGuid(row[0]);
			info.LibraryName = (string)row[1];
			info.DisplayName = (string)row[2];
			info.DefaultLanguage = (string)row[3];
			info.DisplayVersion = (string)row[4];
			info.Icon = (string)row[5];
			// SQLite returns integers as long, so flags are cast to long and then compared with 0.
			info.ReadOnly = (long)row[6] != 0;
			info.RevisionId = ToGuid(row[7]);
			info.SupportsFullText = (long)row[8] != 0;
			info.Attributes = FromXml<CategoryAttribute[]>(row[9]) ?? new CategoryAttribute[0];
			return info;
		}

		/// <summary>
		/// Name and id of a library stay; the other fields take the values given.
		/// </summary>
		public LibraryInfo UpdateLibraryInfo(SecurityContext secCtxt, string libName, LibraryInfo libInfo)
		{
			using (SqliteConnection conn = OpenForWrite(libName))
			{
				// LibraryId, LibraryName and RevisionId are not set here; RevisionId is replaced
				// by the Touch that follows. A null Attributes is written as NULL and reads back
				// as an empty array.
				Execute(conn, "UPDATE Info SET DisplayName = $0, DefaultLanguage = $1, DisplayVersion = $2, Icon = $3, ReadOnly = $4, SupportsFullText = $5, Attributes = $6",
					libInfo.DisplayName, libInfo.DefaultLanguage, libInfo.DisplayVersion, libInfo.Icon, libInfo.ReadOnly ? 1 : 0, libInfo.SupportsFullText ? 1 : 0, ToXml(libInfo.Attributes));
				Touch(conn);
			}
			// Read again after the connection is closed, so the result includes the new
			// RevisionId.
			return GetLibraryInfo(secCtxt, libName);
		}

		public bool GetReadOnly(string libName)
		{
			LibraryInfo info = GetLibraryInfo(null, libName);
			return info != null && info.ReadOnly;
		}

		public Guid GetTableOfContentsVersion(SecurityContext secCtxt, string libName)
		{
			// The same RevisionId that Touch replaces, so any change to the library gives a new
			// table-of-contents version.
			List<object[]> rows = Rows(libName, "SELECT RevisionId FROM Info");
			return rows.Count == 0 ? Guid.Empty : ToGuid(rows[0][0]);
		}

		public int NeedsUpdate(SecurityContext secCtxt, string libName)
		{
			// 0 for an unknown library, since Rows returns nothing for it.
			return GetAllDirtyFamilies(secCtxt, libName).Length;
		}

		public void CompleteUpdate(SecurityContext secCtxt, string libName)
		{
			// Clears the mark on every family but leaves revisions alone, so the table-of-contents
			// version does not change.
			using (SqliteConnection conn = OpenForWrite(libName))
				Execute(conn, "UPDATE Families SET Dirty = 0");
		}

		/// <summary>
		/// Drops the pooled database connections.
		/// </summary>
		public void InvalidateCache(SecurityContext secCtxt)
		{
			// Clears every SQLite connection pool in the process, not only the pools of one
			// library.
			SqliteConnection.ClearAllPools();
		}

		public void TryToUpdateRemoteLibs(SecurityContext secCtxt, IntPtr hWndForAsyncMsg, string[] libNames)
		{
			MarkChangedLibraries(secCtxt, libNames);
		}

		/// <summary>
		/// Marks for refresh each cached library whose revision on its store differs from the
		/// cached one; the store is asked through the context's provider.
		/// </summary>
		internal static void MarkChangedLibraries(SecurityContext secCtxt, string[] libNames)
		{
			// Libraries that are not cached are skipped; a cached one is invalidated when its
			// revision differs from the one the provider reports.
			foreach (string libName in libNames)
			{
				Cache.Objects.Library library;
				if (Cache.CacheManager.GetLibraryFromCache(secCtxt, libName, out library) &&
					library.RevisionId != ContentServiceMethods.ProviderInterface(secCtxt).GetTableOfContentsVersion(secCtxt, libName))
					Cache.CacheManager.InvalidateLibrary(secCtxt, libName);
			}
		}
		#endregion

		#region Families
		/// <summary>
		/// Adds or replaces a family with its aspects; a source library records the derived link.
		/// </summary>
		private static void PutFamily(string libName, Guid moniker, Guid revisionId, bool mustExist, Guid srcLibrary, Guid srcMoniker, Guid srcRevisionId, bool srcActive, FamilyAspect[] aspects, byte[][] aspectBlobs)
		{
			// With mustExist, as UpdateFamily uses it, an unknown family throws before the
			// transaction starts. The transaction covers the insert, the aspect replacement, the
			// link and the stamps, so a failing statement rolls all of them back when the
			// transaction is disposed uncommitted.
			using (SqliteConnection conn = mustExist ? OpenFamily(libName, moniker) : OpenForWrite(libName))
			using (SqliteTransaction transaction = conn.BeginTransaction())
			{
				string id = moniker.ToString();
				// A new family gets a placeholder revision, which TouchFamily replaces at the end;
				// an existing family keeps its row, its Id and any link.
				Execute(conn, "INSERT OR IGNORE INTO Families(InternalName, RevisionId, LastChange, Dirty) VALUES($0, $1, $2, 1)", id, Guid.Empty.ToString(), Now());
				// The given aspects replace the whole old set, so null or empty aspects leave the
				// family with none.
				Execute(conn, "DELETE FROM Aspects WHERE Family = $0", id);
				// aspectBlobs is indexed alongside aspects; a shorter blob array throws
				// IndexOutOfRangeException and the transaction is rolled back.
				for (int i = 0; aspects != null && i < aspects.Length; i++)
					Execute(conn, "INSERT OR REPLACE INTO Aspects(Family, Name, IdxName, Format, Data) VALUES($0, $1, $2, $3, $4)",
						id, aspects[i].AspectName, aspects[i].Index ?? "", aspects[i].Format, aspectBlobs[i]);
				// The link columns are written only when a source library is given; otherwise an
				// existing link stays as it was.
				if (srcLibrary != Guid.Empty)
					Execute(conn, "UPDATE Families SET SrcLibrary = $1, SrcMoniker = $2, SrcRevisionId = $3, SrcActive = $4 WHERE InternalName = $0",
						id, srcLibrary.ToString(), srcMoniker.ToString(), srcRevisionId.ToString(), srcActive ? 1 : 0);
				TouchFamily(conn, moniker, revisionId);
				transaction.Commit();
			}
		}

		private static Guid LibraryGuidById(long libraryId)
		{
			// Maps a numeric library id to its Guid; an unknown id throws.
			KnowledgeLibrary.KnowledgeLibrary lib = FindById(libraryId);
			if (lib == null)
				throw new ArgumentException("Unknown library: " + libraryId);
			return lib.LibraryGuid;
		}

		public void AddFamily(SecurityContext secCtxt, string libName, string lang, Guid moniker, long srcLibraryId, Guid srcMoniker, Guid srcRevisionId, bool srcActive, FamilyAspect[] aspects, byte[][] aspectBlobs)
		{
			// -1 means no source, and the family is stored without a link.
			Guid srcLibrary = srcLibraryId == -1 ? Guid.Empty : LibraryGuidById(srcLibraryId);
			PutFamily(libName, moniker, Guid.Empty, false, srcLibrary, srcMoniker, srcRevisionId, srcActive, aspects, aspectBlobs);
		}

		public void AddFamilyFromLibrary(SecurityContext secCtxt, string libName, string lang, Guid moniker, Guid srcLibraryMoniker, Guid srcMoniker, Guid srcRevisionId, bool srcActive, FamilyAspect[] aspects, byte[][] aspectBlobs)
		{
			// The source library is already a Guid here, so no lookup by id is needed.
			PutFamily(libName, moniker, Guid.Empty, false, srcLibraryMoniker, srcMoniker, srcRevisionId, srcActive, aspects, aspectBlobs);
		}

		public void UpdateFamily(SecurityContext secCtxt, string libName, string strLanguage, Guid moniker, Guid revisionId, FamilyAspect[] aspects, byte[][] aspectBlobs)
		{
			// Passes no source, so the family's existing link is kept.
			PutFamily(libName, moniker, revisionId, true, Guid.Empty, Guid.Empty, Guid.Empty, false, aspects, aspectBlobs);
		}

		public void DeleteFamily(SecurityContext secCtxt, string libName, Guid idObject)
		{
			using (SqliteConnection conn = OpenForWrite(libName))
			{
				// Aspects are deleted even when no family row matches; the library is stamped only
				// when a family row was actually removed.
				Execute(conn, "DELETE FROM Aspects WHERE Family = $0", idObject.ToString());
				if (Execute(conn, "DELETE FROM Families WHERE InternalName = $0", idObject.ToString()) > 0)
					Touch(conn);
			}
		}

		/// <summary>
		/// Copies a family from the library of that id, under the same moniker, linked to its source.
		/// </summary>
		public Family AddDerivedFamily(SecurityContext secCtxt, string destLibName, long srcLibID, Guid srcFamilyGuid)
		{
			// The copy takes the source family's moniker and all of its aspects, and records the
			// source revision as an active link. A family with that moniker already in the
			// destination is overwritten.
			KnowledgeLibrary.KnowledgeLibrary src = FindById(srcLibID);
			if (src == null)
				throw new ArgumentException("Unknown library: " + srcLibID);
			Family srcFamily = GetFamilyByMoniker(secCtxt, src.Name, srcFamilyGuid);
			if (srcFamily == null)
				throw new ArgumentException("Unknown family: " + srcFamilyGuid);
			byte[][] datas;
			FamilyAspect[] aspects = GetAllFamilyAspects(secCtxt, src.Name, srcFamilyGuid, out datas);
			PutFamily(destLibName, srcFamilyGuid, Guid.Empty, false, src.LibraryGuid, srcFamilyGuid, srcFamily.RevisionId, true, aspects, datas);
			// Read back from the destination so the caller gets the new revision.
			return GetFamilyByMoniker(secCtxt, destLibName, srcFamilyGuid);
		}

		/// <summary>
		/// The where text is spliced into the SQL and its $n placeholders take args by position;
		/// results come in insertion (Id) order.
		/// </summary>
		private static Family[] Families(string libName, string where, params object[] args)
		{
			List<Family> result = new List<Family>();
			foreach (object[] row in Rows(libName, "SELECT InternalName, RevisionId FROM Families " + where + " ORDER BY Id", args))
			{
				Family family = new Family();
				family.FamilyId = ToGuid(row[0]);
				family.RevisionId = ToGuid(row[1]);
				result.Add(family);
			}
			return result.ToArray();
		}

		public Family GetFamilyByMoniker(SecurityContext secCtx, string libName, Guid moniker)
		{
			Family[] families = Families(libName, "WHERE InternalName = $0", moniker.ToString());
			// Null when the library or the family is unknown.
			return families.Length == 0 ? null : families[0];
		}

		public Family[] GetAllDirtyFamilies(SecurityContext secCtxt, string libraryName)
		{
			return Families(libraryName, "WHERE Dirty = 1");
		}

		public Guid GetObjectVersion(SecurityContext secCtxt, string libName, Guid idObject, string strTypeNamespace, string strType)
		{
			// Only the family type has a version here; any other strType gives Guid.Empty.
			Family family = strType == Cache.Utils.CacheUtil.FAMILY_TYPE ? GetFamilyByMoniker(secCtxt, libName, idObject) : null;
			return family == null ? Guid.Empty : family.RevisionId;
		}

		public Guid[] GetAllFamilies(SecurityContext secCtx, string libName)
		{
			Family[] families = Families(libName, "");
			Guid[] result = new Guid[families.Length];
			for (int i = 0; i < families.Length; i++)
				result[i] = families[i].FamilyId;
			return result;
		}
		#endregion

		#region Aspects
		public void AddFamilyAspect(SecurityContext secCtxt, string libName, Guid internalName, Guid revisionId, string aspect, string index, string format, byte[] data)
		{
			// An unknown family throws; INSERT OR REPLACE overwrites a stored aspect that
			// conflicts with the new row instead of failing.
			using (SqliteConnection conn = OpenFamily(libName, internalName))
			{
				Execute(conn, "INSERT OR REPLACE INTO Aspects(Family, Name, IdxName, Format, Data) VALUES($0, $1, $2, $3, $4)",
					internalName.ToString(), aspect, index ?? "", format, data);
				TouchFamily(conn, internalName, revisionId);
			}
		}

		public Family DeleteFamilyAspect(SecurityContext secCtxt, string libName, Guid familyID, Guid revisionID, string aspectID, string index)
		{
			using (SqliteConnection conn = OpenForWrite(libName))
			{
				// The family itself is not checked; it is stamped only when a row was deleted, and
				// the result is the family as it now is, or null.
				if (Execute(conn, "DELETE FROM Aspects WHERE Family = $0 AND Name = $1 AND IdxName = $2", familyID.ToString(), aspectID, index ?? "") > 0)
					TouchFamily(conn, familyID, revisionID);
			}
			return GetFamilyByMoniker(secCtxt, libName, familyID);
		}

		private static FamilyAspect[] Aspects(string libName, out byte[][] datas, string where, params object[] args)
		{
			// Ordered by name and then index; datas[i] holds the blob of aspects[i].
			List<object[]> rows = Rows(libName, "SELECT Name, IdxName, Format, Data FROM Aspects " + where + " ORDER BY Name, IdxName", args);
			FamilyAspect[] aspects = new FamilyAspect[rows.Count];
			datas = new byte[rows.Count][];
			for (int i = 0; i < rows.Count; i++)
			{
				aspects[i] = new FamilyAspect();
				aspects[i].AspectName = (string)rows[i][0];
				aspects[i].Index = (string)rows[i][1];
				aspects[i].Format = (string)rows[i][2];
				datas[i] = (byte[])rows[i][3];
			}
			return aspects;
		}

		public FamilyAspect GetFamilyAspect(SecurityContext secCtxt, string libName, Guid familyId, string aspectName, string index, out byte[] data)
		{
			byte[][] datas;
			// The first match, with data null when nothing matches.
			FamilyAspect[] aspects = Aspects(libName, out datas, "WHERE Family = $0 AND Name = $1 AND IdxName = $2", familyId.ToString(), aspectName, index ?? "");
			data = aspects.Length == 0 ? null : datas[0];
			return aspects.Length == 0 ? null : aspects[0];
		}

		public FamilyAspect[] GetFamilyAspects(SecurityContext secCtxt, string libName, Guid idObject, string[] aspectNames, out byte[][] data)
		{
			List<FamilyAspect> result = new List<FamilyAspect>();
			List<byte[]> resultData = new List<byte[]>();
			// For each name in order, every index of that aspect; a name given twice yields its
			// aspects twice, and a null aspectNames throws.
			foreach (string aspectName in aspectNames)
			{
				byte[][] datas;
				result.AddRange(Aspects(libName, out datas, "WHERE Family = $0 AND Name = $1", idObject.ToString(), aspectName));
				resultData.AddRange(datas);
			}
			data = resultData.ToArray();
			return result.ToArray();
		}

		public FamilyAspect[] GetAllFamilyAspects(SecurityContext secCtxt, string libName, Guid familyId, out byte[][] datas)
		{
			return Aspects(libName, out datas, "WHERE Family = $0", familyId.ToString());
		}

		/// <summary>
		/// One entry per moniker, in order; a family without the aspect gives an entry with no name.
		/// </summary>
		public FamilyAspect[] GetFamilyAspectsByMonikers(SecurityContext secCtxt, string libName, Guid[] monikers, string aspectName, out byte[][] datas)
		{
			FamilyAspect[] result = new FamilyAspect[monikers.Length];
			datas = new byte[monikers.Length][];
			for (int i = 0; i < monikers.Length; i++)
			{
				byte[][] found;
				// Only the first aspect by index name is used when the family has that aspect
				// under several indexes.
				FamilyAspect[] aspects = Aspects(libName, out found, "WHERE Family = $0 AND Name = $1", monikers[i].ToString(), aspectName);
				// A family without the aspect gets an empty FamilyAspect and null data, so
				// positions still line up with monikers.
				result[i] = aspects.Length == 0 ? new FamilyAspect() : aspects[0];
				datas[i] = aspects.Length == 0 ? null : found[0];
			}
			return result;
		}

		private static string[] Strings(List<object[]> rows)
		{
			string[] result = new string[rows.Count];
			for (int i = 0; i < rows.Count; i++)
				result[i] = (string)rows[i][0];
			return result;
		}

		public string[] GetFamilyAspectNamesByMoniker(SecurityContext secCtxt, string libName, Guid idObject, string strTypeNamespace, string strTypeName, string strDataNamespace)
		{
			// DISTINCT because a name such as FamilyStrings is stored once per index; FamilyIndex
			// is left out of the list.
			return Strings(Rows(libName, "SELECT DISTINCT Name FROM Aspects WHERE Family = $0 AND Name <> $1 ORDER BY Name", idObject.ToString(), FAMILY_INDEX));
		}

		public string[] GetFamilyAspectIndexNamesByMoniker(SecurityContext secCtxt, string libName, Guid idObject, string strTypeNamespace, string strTypeName, string strDataNamespace, string strDataAspect)
		{
			// For FamilyStrings these index names are the languages the family has strings in.
			return Strings(Rows(libName, "SELECT IdxName FROM Aspects WHERE Family = $0 AND Name = $1 ORDER BY IdxName", idObject.ToString(), strDataAspect));
		}
		#endregion

		#region Derived family links
		private static DerivedFamilyLink Link(SqliteConnection conn, Guid moniker)
		{
			// A family counts as derived only while its SrcLibrary column is set.
			List<object[]> rows = Rows(conn, "SELECT Id, SrcLibrary, SrcMoniker, SrcRevisionId, SrcActive FROM Families WHERE InternalName = $0 AND SrcLibrary IS NOT NULL", moniker.ToString());
			if (rows.Count == 0)
				return null;
			DerivedFamilyLink link = new DerivedFamilyLink();
			link.Id = (long)rows[0][0];
			link.SrcLibrary = ToGuid(rows[0][1]);
			link.SrcMoniker = ToGuid(rows[0][2]);
			link.SrcRevisionId = ToGuid(rows[0][3]);
			link.Active = (long)rows[0][4] != 0;
			// All three flags are true because every column was read from a linked row.
			link.SrcLibrarySpecified = link.SrcMonikerSpecified = link.SrcRevisionIdSpecified = true;
			return link;
		}

		public DerivedFamilyLink[] GetDerivedFamilyLinksByFamilyMonikers(SecurityContext secCtx, string libraryName, Guid[] familyMonikers)
		{
			List<DerivedFamilyLink> result = new List<DerivedFamilyLink>();
			// An unknown library gives a null connection, and then every moniker is passed over.
			using (SqliteConnection conn = OpenLibrary(libraryName))
			{
				foreach (Guid moniker in familyMonikers)
				{
					DerivedFamilyLink link = conn == null ? null : Link(conn, moniker);
					if (link != null)
						result.Add(link);
				}
			}
			return result.ToArray();
		}

		public DerivedFamilyLink UpdateDerivedFamilyLink(SecurityContext secCtx, string libraryName, Guid familyGuid, long srcLibID, Guid srcRevision, bool active)
		{
			// An unknown source library id throws before the library is opened.
			Guid srcLibrary = LibraryGuidById(srcLibID);
			using (SqliteConnection conn = OpenForWrite(libraryName))
			{
				// coalesce keeps an existing SrcMoniker and otherwise uses the family's own
				// moniker; no matching family means zero rows changed and a null result.
				if (Execute(conn, "UPDATE Families SET SrcLibrary = $1, SrcMoniker = coalesce(SrcMoniker, $0), SrcRevisionId = $2, SrcActive = $3 WHERE InternalName = $0",
					familyGuid.ToString(), srcLibrary.ToString(), srcRevision.ToString(), active ? 1 : 0) == 0)
					return null;
				// The family gets a new revision and is marked dirty, and the library is stamped.
				TouchFamily(conn, familyGuid, Guid.Empty);
				return Link(conn, familyGuid);
			}
		}

		public void DeleteDerivedFamilyLink(SecurityContext secCtxt, string libName, Guid moniker)
		{
			using (SqliteConnection conn = OpenForWrite(libName))
			{
				// Only a family that has a link is cleared and stamped; otherwise nothing changes.
				if (Execute(conn, "UPDATE Families SET SrcLibrary = NULL, SrcMoniker = NULL, SrcRevisionId = NULL, SrcActive = NULL WHERE InternalName = $0 AND SrcLibrary IS NOT NULL", moniker.ToString()) > 0)
					TouchFamily(conn, moniker, Guid.Empty);
			}
		}
		#endregion

		#region Library snapshot
		/// <summary>
		/// A category as stored.
		/// </summary>
		private class CategoryRow
		{
			public long Id;
			public Guid InternalName;
			public string Domain;
			public bool Hidden;
			/// <summary>
			/// Guid.Empty for a root category, because roots are stored under Guid.Empty as their
			/// parent.
			/// </summary>
			public Guid Parent;
			public string DisplayNameId;
			public Value[] Names;
			public byte[] Icon;
			public CategoryAttribute[] Attributes;
			public Guid Revision;
			public DateTime LastChange;
			/// <summary>
			/// Filled after all categories are loaded, in the order the rows were stored.
			/// </summary>
			public List<CategoryParameter> Parameters = new List<CategoryParameter>();
		}

		/// <summary>
		/// What a family's FamilyIndex and FamilyStrings say; a later Read wins for the same item.
		/// </summary>
		private class FamilyText
		{
			public string DisplayName;
			public string Description;
			public string Manufacturer;
			public string StandardsOrg;
			/// <summary>
			/// A category listed twice in the XML appears twice here.
			/// </summary>
			public List<Guid> Categories = new List<Guid>();
			public Dictionary<Guid, string> Properties = new Dictionary<Guid, string>();
			public List<string> RowIds = new List<string>();
			public Dictionary<string, Dictionary<Guid, string>> Rows = new Dictionary<string, Dictionary<Guid, string>>();

			private static string Attribute(XmlElement element, string name, string current)
			{
				// A missing attribute keeps the current value, so FamilyStrings read after
				// FamilyIndex overrides only what it states.
				return element.HasAttribute(name) ? element.GetAttribute(name) : current;
			}

			public void Read(byte[] data)
			{
				if (data == null)
					return;
				XmlDocument doc = new XmlDocument();
				// No external resources are fetched while the aspect XML loads.
				doc.XmlResolver = null;
				doc.Load(new MemoryStream(data));
				XmlElement root = doc.DocumentElement;
				DisplayName = Attribute(root, "DisplayName", DisplayName);
				Description = Attribute(root, "Description", Description);
				Manufacturer = Attribute(root, "Manufacturer", Manufacturer);
				StandardsOrg = Attribute(root, "StandardsOrg", StandardsOrg);
				// Only the root's direct children are read; elements other than Category, Property
				// and Row are ignored, and a missing or malformed InternalName throws
				// FormatException.
				foreach (XmlNode node in root.ChildNodes)
				{
					XmlElement element = node as XmlElement;
					if (element == null)
						continue;
					if (element.Name == "Category")
						Categories.Add(new Guid(element.GetAttribute("InternalName")));
					else if (element.Name == "Property")
						Properties[new Guid(element.GetAttribute("InternalName"))] = element.GetAttribute("Value");
					else if (element.Name == "Row")
					{
						string rowId = element.GetAttribute("Id");
						// RowIds keeps the order in which rows are first seen; a later Row with
						// the same Id adds to or overwrites that row's values.
						if (!Rows.ContainsKey(rowId))
						{
							RowIds.Add(rowId);
							Rows[rowId] = new Dictionary<Guid, string>();
						}
						// Value elements are found at any depth under the Row.
						foreach (XmlElement value in element.GetElementsByTagName("Value"))
							Rows[rowId][new Guid(value.GetAttribute("Parameter"))] = value.InnerText;
					}
				}
			}

			/// <summary>
			/// Null when the row, or the parameter within it, is absent.
			/// </summary>
			public string Row(string rowId, Guid parameter)
			{
				Dictionary<Guid, string> row;
				string value;
				return Rows.TryGetValue(rowId, out row) && row.TryGetValue(parameter, out value) ? value : null;
			}
		}

		/// <summary>
		/// A library's categories and families, read once for one call; an unknown library
		/// reads as an empty one.
		/// </summary>
		private class Store : IDisposable
		{
			/// <summary>
			/// Kept open for the Store's whole life, because Families and Aspect query it on
			/// demand.
			/// </summary>
			public SqliteConnection Conn;
			public LibraryInfo Info;
			public List<CategoryRow> Categories = new List<CategoryRow>();
			/// <summary>
			/// Parsed family texts, keyed by family, language and fallback, so repeated lookups
			/// within one call read the aspects only once.
			/// </summary>
			private Dictionary<string, FamilyText> m_texts = new Dictionary<string, FamilyText>();

			public Store(string libName)
			{
				Conn = OpenLibrary(libName);
				if (Conn == null)
					return;
				// Null when the Info table is empty.
				Info = ToLibraryInfo(ContentProvider.Rows(Conn, INFO_QUERY));
				Dictionary<Guid, CategoryRow> byName = new Dictionary<Guid, CategoryRow>();
				// The inner join drops any category whose DomainId has no domain row; ORDER BY
				// c.Id puts siblings in insertion order.
				foreach (object[] row in ContentProvider.Rows(Conn, "SELECT c.Id, c.InternalName, d.Name, d.Hidden, c.Parent, c.DisplayNameId, c.DisplayNames, c.Icon, c.Attributes, c.Revision, c.LastChange " +
					"FROM Categories c JOIN Domains d ON d.Id = c.DomainId ORDER BY c.Id"))
				{
					CategoryRow cat = new CategoryRow();
					cat.Id = (long)row[0];
					cat.InternalName = ToGuid(row[1]);
					cat.Domain = (string)row[2];
					cat.Hidden = (long)row[3] != 0;
					cat.Parent = ToGuid(row[4]);
					cat.DisplayNameId = (string)row[5];
					cat.Names = FromXml<Value[]>(row[6]) ?? new Value[0];
					cat.Icon = (byte[])row[7];
					cat.Attributes = FromXml<CategoryAttribute[]>(row[8]) ?? new CategoryAttribute[0];
					cat.Revision = ToGuid(row[9]);
					// Parses the "o" text written by Now and keeps it as UTC.
					cat.LastChange = DateTime.Parse((string)row[10], null, DateTimeStyles.RoundtripKind);
					Categories.Add(cat);
					byName[cat.InternalName] = cat;
				}
				foreach (object[] row in ContentProvider.Rows(Conn, "SELECT Category, Data FROM Parameters ORDER BY rowid"))
					byName[ToGuid(row[0])].Parameters.Add(FromXml<CategoryParameter>(row[1]));
			}

			public void Dispose()
			{
				if (Conn != null)
					Conn.Dispose();
			}

			public CategoryRow Category(Guid internalName)
			{
				// A linear scan; null when no category has that name.
				foreach (CategoryRow cat in Categories)
					if (cat.InternalName == internalName)
						return cat;
				return null;
			}

			/// <summary>
			/// Depth-first, in preorder. For example, roots A and D, with B under A and C under B:
			/// Children(Guid.Empty, true) gives A, B, C, D, and Children(Guid.Empty, false) gives
			/// A, D.
			/// </summary>
			public List<CategoryRow> Children(Guid parent, bool recursive)
			{
				List<CategoryRow> result = new List<CategoryRow>();
				foreach (CategoryRow cat in Categories)
				{
					if (cat.Parent != parent)
						continue;
					result.Add(cat);
					if (recursive)
						result.AddRange(Children(cat.InternalName, true));
				}
				return result;
			}

			public List<object[]> Families()
			{
				return Conn == null ? new List<object[]>() : ContentProvider.Rows(Conn, "SELECT InternalName, RevisionId, LastChange, SrcLibrary, SrcMoniker, SrcRevisionId, SrcActive FROM Families ORDER BY Id");
			}

			public byte[] Aspect(Guid family, string name, string index)
			{
				// The COLLATE NOCASE makes only the index comparison case-insensitive, so "EN"
				// finds strings stored under "en"; the aspect name must match exactly.
				return (byte[])Scalar(Conn, "SELECT Data FROM Aspects WHERE Family = $0 AND Name = $1 AND IdxName = $2 COLLATE NOCASE", family.ToString(), name, index ?? "");
			}

			/// <summary>
			/// The family's FamilyIndex read over by its FamilyStrings in lang, or else in the
			/// library's default language when fallBack is set; null for an unknown family.
			/// </summary>
			public FamilyText Family(Guid family, string lang, bool fallBack)
			{
				// A null lang makes the same key as "".
				string key = family + "/" + lang + "/" + fallBack;
				FamilyText text;
				if (m_texts.TryGetValue(key, out text))
					return text;
				if (Conn != null && FamilyExists(Conn, family))
				{
					text = new FamilyText();
					// FamilyIndex is read first so the language strings can override its display
					// text.
					text.Read(Aspect(family, FAMILY_INDEX, ""));
					byte[] strings = Aspect(family, FAMILY_STRINGS, lang);
					if (strings == null && fallBack)
						strings = Aspect(family, FAMILY_STRINGS, Info.DefaultLanguage);
					text.Read(strings);
				}
				// A null result for an unknown family is cached too.
				m_texts[key] = text;
				return text;
			}

			public List<Guid> FamilyIds()
			{
				List<Guid> result = new List<Guid>();
				foreach (object[] row in Families())
					result.Add(ToGuid(row[0]));
				return result;
			}

			public static bool Passes(FamilyText family, DBFilter filter)
			{
				// With no organizations to match, every family passes, even an unknown one.
				if (filter == null || filter.StandardsOrgs == null || filter.StandardsOrgs.Length == 0)
					return true;
				return family != null && Array.IndexOf(filter.StandardsOrgs, family.StandardsOrg) >= 0;
			}

			public List<Guid> FamiliesOf(Guid category, DBFilter filter)
			{
				List<Guid> result = new List<Guid>();
				foreach (Guid family in FamilyIds())
				{
					// Read with no language, so categories come from FamilyIndex; each family is
					// parsed once per Store thanks to m_texts.
					FamilyText text = Family(family, "", false);
					if (text.Categories.Contains(category) && Passes(text, filter))
						result.Add(family);
				}
				return result;
			}

			/// <summary>
			/// Whether the category, or one below it, holds a family that passes the filter.
			/// </summary>
			public bool Holds(CategoryRow cat, DBFilter filter)
			{
				// Without a filter every category is kept, even one with no families; with one,
				// the search descends depth-first and stops at the first hit.
				if (filter == null || filter.StandardsOrgs == null || filter.StandardsOrgs.Length == 0)
					return true;
				if (FamiliesOf(cat.InternalName, filter).Count > 0)
					return true;
				foreach (CategoryRow child in Children(cat.InternalName, false))
					if (Holds(child, filter))
						return true;
				return false;
			}

			public Guid[] Filtered(List<CategoryRow> cats, DBFilter filter)
			{
				List<Guid> result = new List<Guid>();
				// Keeps the order of the input list.
				foreach (CategoryRow cat in cats)
					if (Holds(cat, filter))
						result.Add(cat.InternalName);
				return result.ToArray();
			}

			/// <summary>
			/// The category parameter of that id, in whichever category holds it.
			/// </summary>
			public CategoryParameter Parameter(Guid internalName)
			{
				// Only top-level parameters are searched, not sub-parameters nested in
				// CategoryParameter1; the first match wins.
				foreach (CategoryRow cat in Categories)
					foreach (CategoryParameter param in cat.Parameters)
						if (param.InternalName == internalName)
							return param;
				return null;
			}
		}

		private static string NameIn(Value[] names, string lang)
		{
			// Language matching ignores case; null when names is null or has no entry for lang.
			if (names != null)
				foreach (Value name in names)
					if (string.Equals(name.lang, lang, StringComparison.OrdinalIgnoreCase))
						return name.Value1;
			return null;
		}

		/// <summary>
		/// The name is compared with case, and the first match wins.
		/// </summary>
		private static string AttributeValue(CategoryAttribute[] attributes, string name)
		{
			if (attributes != null)
				foreach (CategoryAttribute attribute in attributes)
					if (attribute.Name == name)
						return attribute.Value;
			return null;
		}

		/// <summary>
		/// The display name in lang when prop is the display name's id, else the attribute named
		/// by prop.
		/// </summary>
		private static string PropertyValue(string displayNameId, Value[] names, CategoryAttribute[] attributes, Guid prop, string lang)
		{
			Guid nameId;
			// For example, if DisplayNameId is the text of prop, the result is the name in lang;
			// otherwise it is the attribute named by prop.ToString(). A DisplayNameId that is not
			// a Guid always goes to the attributes.
			if (Guid.TryParse(displayNameId, out nameId) && nameId == prop)
				return NameIn(names, lang);
			return AttributeValue(attributes, prop.ToString());
		}
		#endregion

		#region Domains and categories
		public Domain[] GetCategoryDomains(SecurityContext secCtxt, string libName)
		{
			List<Domain> result = new List<Domain>();
			foreach (object[] row in Rows(libName, "SELECT Id, Name, Hidden, Version FROM Domains ORDER BY Id"))
			{
				Domain domain = new Domain();
				domain.Id = (long)row[0];
				domain.Name = (string)row[1];
				// Stored as Hidden, so the flag is inverted.
				domain.IsVisible = (long)row[2] == 0;
				domain.Version = ToGuid(row[3]);
				result.Add(domain);
			}
			return result.ToArray();
		}

		private static long Domain(SqliteConnection conn, string domainName, bool hidden, bool setHidden)
		{
			// Finds a domain by name, creating it if it is missing.
			object id = Scalar(conn, "SELECT Id FROM Domains WHERE Name = $0", domainName);
			if (id == null)
			{
				Execute(conn, "INSERT INTO Domains(Name, Hidden, Version) VALUES($0, $1, $2)", domainName, hidden ? 1 : 0, Guid.NewGuid().ToString());
				// last_insert_rowid is read on the same connection that did the insert, so it is
				// this domain's id.
				id = Scalar(conn, "SELECT last_insert_rowid()");
			}
			else if (setHidden)
				Execute(conn, "UPDATE Domains SET Hidden = $1, Version = $2 WHERE Id = $0", id, hidden ? 1 : 0, Guid.NewGuid().ToString());
			// The id comes back from SQLite as a long either way.
			return (long)id;
		}

		public long AddCategoryDomain(SecurityContext secCtxt, string libName, string domainName, bool hidden)
		{
			using (SqliteConnection conn = OpenForWrite(libName))
			{
				long id = Domain(conn, domainName, hidden, true);
				// The library is stamped even when the domain already had that flag.
				Touch(conn);
				return id;
			}
		}

		private static int DeleteCategoryTree(SqliteConnection conn, Guid internalName)
		{
			int count = 0;
			// Children are removed before their parent, depth-first; the count is the number of
			// category rows deleted, 0 for an unknown name.
			foreach (object[] row in Rows(conn, "SELECT InternalName FROM Categories WHERE Parent = $0", internalName.ToString()))
				count += DeleteCategoryTree(conn, ToGuid(row[0]));
			Execute(conn, "DELETE FROM Parameters WHERE Category = $0", internalName.ToString());
			return count + Execute(conn, "DELETE FROM Categories WHERE InternalName = $0", internalName.ToString());
		}

		private static void PutParameter(SqliteConnection conn, Guid category, CategoryParameter param)
		{
			// The whole parameter, sub-parameters included, is kept as one XML blob; BaseParamName
			// also gets its own column for GetCategoryParametersByParameter.
			Execute(conn, "INSERT OR REPLACE INTO Parameters(Category, InternalName, BaseParamName, Data) VALUES($0, $1, $2, $3)",
				category.ToString(), param.InternalName.ToString(), param.BaseParamName.ToString(), ToXml(param));
		}

		private static void PutCategory(SqliteConnection conn, long domainId, Category cat, Guid parent)
		{
			// Re-adding a category first removes its old subtree and parameters in any domain, so
			// afterwards exactly the given tree is stored.
			DeleteCategoryTree(conn, cat.InternalName);
			// The base64 icon is decoded to bytes, so invalid text throws FormatException; each
			// stored category gets a new revision.
			Execute(conn, "INSERT INTO Categories(InternalName, DomainId, Parent, DisplayNameId, DisplayNames, Icon, Attributes, Revision, LastChange) VALUES($0, $1, $2, $3, $4, $5, $6, $7, $8)",
				cat.InternalName.ToString(), domainId, parent.ToString(), cat.DisplayNameId, ToXml(cat.DisplayName),
				cat.Icon == null ? null : Convert.FromBase64String(cat.Icon), ToXml(cat.Attributes), Guid.NewGuid().ToString(), Now());
			if (cat.CategoryParameter != null)
				foreach (CategoryParameter param in cat.CategoryParameter)
					PutParameter(conn, cat.InternalName, param);
			// Subcategories go into the same domain, under this category.
			if (cat.Subcategories != null)
				foreach (Category sub in cat.Subcategories)
					PutCategory(conn, domainId, sub, cat.InternalName);
		}

		public void AddCategory(SecurityContext secCtxt, string libName, string domainName, Category cat, Guid parentCatName)
		{
			// Adds the category under parentCatName.
			AddCategories(libName, domainName, new Category[] { cat }, parentCatName);
		}

		public void AddCategories(SecurityContext secCtxt, string libName, string domainName, Category[] cats)
		{
			// Adds the categories as roots.
			AddCategories(libName, domainName, cats, Guid.Empty);
		}

		private static void AddCategories(string libName, string domainName, Category[] cats, Guid parent)
		{
			using (SqliteConnection conn = OpenForWrite(libName))
			using (SqliteTransaction transaction = conn.BeginTransaction())
			{
				// A missing domain is created visible; an existing one keeps its flag.
				long domainId = Domain(conn, domainName, false, false);
				foreach (Category cat in cats)
					PutCategory(conn, domainId, cat, parent);
				Touch(conn);
				// Committing once makes the whole batch succeed or fail together.
				transaction.Commit();
			}
		}

		private static void SetParameterNames(CategoryParameter param, string lang)
		{
			// Changes the Store's parameter objects in place; these live only for this call.
			param.DisplayName1 = NameIn(param.DisplayName, lang);
			if (param.CategoryParameter1 != null)
				foreach (CategoryParameter sub in param.CategoryParameter1)
					SetParameterNames(sub, lang);
		}

		private static Category ToCategory(Store store, CategoryRow row, string lang, bool getParams, bool getSubcats, bool getAttributes)
		{
			Category cat = new Category();
			cat.InternalName = row.InternalName;
			cat.DisplayName1 = NameIn(row.Names, lang);
			cat.DisplayName = row.Names;
			cat.DisplayNameId = row.DisplayNameId;
			cat.DomainName = row.Domain;
			cat.Id = row.Id;
			cat.LastModDate = row.LastChange;
			cat.LastModDateSpecified = true;
			cat.Revision = row.Revision;
			cat.Icon = row.Icon == null ? null : Convert.ToBase64String(row.Icon);
			// Empty arrays, not null, stand for anything not requested.
			cat.Attributes = getAttributes ? row.Attributes : new CategoryAttribute[0];
			cat.CategoryParameter = getParams ? row.Parameters.ToArray() : new CategoryParameter[0];
			foreach (CategoryParameter param in cat.CategoryParameter)
				SetParameterNames(param, lang);
			List<Category> subcats = new List<Category>();
			// Subcategories are built recursively with the same flags.
			if (getSubcats)
				foreach (CategoryRow sub in store.Children(row.InternalName, false))
					subcats.Add(ToCategory(store, sub, lang, getParams, getSubcats, getAttributes));
			cat.Subcategories = subcats.ToArray();
			return cat;
		}

		public Category GetCategory(SecurityContext secCtxt, string libName, string domainName, string categoryName, string strLanguage, bool getParams, bool getSubcats, bool getAttributes)
		{
			// categoryName must be Guid text; anything else throws FormatException.
			using (Store store = new Store(libName))
			{
				// Not in that domain, or with no name in that language: there is no such category.
				CategoryRow row = store.Category(new Guid(categoryName));
				if (row == null || row.Domain != domainName || NameIn(row.Names, strLanguage) == null)
					return null;
				return ToCategory(store, row, strLanguage, getParams, getSubcats, getAttributes);
			}
		}

		public Category[] GetCategories(SecurityContext secCtxt, string libName, string strDomain, string strLanguage)
		{
			// Each match is converted together with its full subtree, so a subcategory appears
			// both as its own entry and nested inside its parent.
			List<Category> result = new List<Category>();
			using (Store store = new Store(libName))
			{
				// Every category at any depth, each parent before its subcategories.
				foreach (CategoryRow row in store.Children(Guid.Empty, true))
					if (row.Domain == strDomain)
						result.Add(ToCategory(store, row, strLanguage, true, true, true));
			}
			return result.ToArray();
		}

		public void DeleteCategory(SecurityContext secCtxt, string libName, string strDomain, string categoryName)
		{
			using (SqliteConnection conn = OpenForWrite(libName))
			{
				// Deletes only when the category is in strDomain, and stamps the library only when
				// rows went away.
				if (Scalar(conn, "SELECT 1 FROM Categories c JOIN Domains d ON d.Id = c.DomainId WHERE c.InternalName = $0 AND d.Name = $1", new Guid(categoryName).ToString(), strDomain) != null &&
					DeleteCategoryTree(conn, new Guid(categoryName)) > 0)
					Touch(conn);
			}
		}

		/// <summary>
		/// A category of the domain for a change; an unknown one throws.
		/// </summary>
		private static void CheckCategory(SqliteConnection conn, string domainName, Guid internalName)
		{
			// Throws unless the category exists in that domain.
			if (Scalar(conn, "SELECT 1 FROM Categories c JOIN Domains d ON d.Id = c.DomainId WHERE c.InternalName = $0 AND d.Name = $1", internalName.ToString(), domainName) == null)
				throw new ArgumentException("Unknown category: " + internalName);
		}

		private static void TouchCategory(SqliteConnection conn, Guid internalName)
		{
			// Only this category is stamped, not its ancestors; then the library.
			Execute(conn, "UPDATE Categories SET Revision = $1, LastChange = $2 WHERE InternalName = $0", internalName.ToString(), Guid.NewGuid().ToString(), Now());
			Touch(conn);
		}

		/// <summary>
		/// Sets the display names, icon and attributes that are given; a null one stays.
		/// </summary>
		public void UpdateCategory(SecurityContext secCtxt, string libName, string strDomain, Guid internalName, Value[] displayNames, string icon, CategoryAttribute[] attributes)
		{
			using (SqliteConnection conn = OpenForWrite(libName))
			{
				CheckCategory(conn, strDomain, internalName);
				// A null argument becomes NULL and coalesce keeps the stored value; an empty array
				// serializes to XML and so does replace it.
				Execute(conn, "UPDATE Categories SET DisplayNames = coalesce($1, DisplayNames), Icon = coalesce($2, Icon), Attributes = coalesce($3, Attributes) WHERE InternalName = $0",
					internalName.ToString(), ToXml(displayNames), icon == null ? null : Convert.FromBase64String(icon), ToXml(attributes));
				TouchCategory(conn, internalName);
			}
		}

		public void AddCategoryParameter(SecurityContext secCtxt, string libName, string domainName, Guid internalName, CategoryParameter param)
		{
			using (SqliteConnection conn = OpenForWrite(libName))
			{
				CheckCategory(conn, domainName, internalName);
				// A parameter with the same name is overwritten when its row conflicts.
				PutParameter(conn, internalName, param);
				TouchCategory(conn, internalName);
			}
		}

		public void DeleteCategoryParameter(SecurityContext secCtxt, string libName, string domainName, Guid internalName, Guid paramInternalName)
		{
			using (SqliteConnection conn = OpenForWrite(libName))
			{
				// Stamped only when a parameter row was removed.
				if (Execute(conn, "DELETE FROM Parameters WHERE Category = $0 AND InternalName = $1", internalName.ToString(), paramInternalName.ToString()) > 0)
					TouchCategory(conn, internalName);
			}
		}

		/// <summary>
		/// One entry per id asked, in order; a category without an icon gives Id -1.
		/// </summary>
		public CategoryIcon[] FindCategoryIcons(SecurityContext secCtxt, string libName, Guid[] categoryIds)
		{
			CategoryIcon[] result = new CategoryIcon[categoryIds.Length];
			using (Store store = new Store(libName))
			{
				for (int i = 0; i < categoryIds.Length; i++)
				{
					CategoryRow row = store.Category(categoryIds[i]);
					result[i] = new CategoryIcon();
					result[i].InternalName = categoryIds[i];
					// An unknown category gives Id -1 and a null icon, and one without an icon
					// gives -1 as well.
					result[i].Id = row == null || row.Icon == null ? -1 : row.Id;
					result[i].Icon = row == null ? null : row.Icon;
				}
			}
			return result;
		}
		#endregion

		#region Tables of contents
		private static TOCCategoryParameter ToTocParameter(CategoryParameter param, string lang)
		{
			TOCCategoryParameter result = new TOCCategoryParameter();
			result.InternalName = param.InternalName;
			result.DisplayName = NameIn(param.DisplayName, lang);
			result.UsesDefinition = param.BaseParamName;
			// UsesDefinition is reported only when a base parameter is set; the other three flags
			// are always reported, while Repeatable and its flag stay false.
			result.UsesDefinitionSpecified = param.BaseParamName != Guid.Empty;
			result.DefinitionOnly = param.isDefOnly;
			result.ValueLocalized = param.isLocalizable;
			result.Optional = param.isOptional;
			result.DefinitionOnlySpecified = result.ValueLocalizedSpecified = result.OptionalSpecified = true;
			result.IndexedSearch = !param.NoIndex;
			// The parameter's UnitType becomes ValueType, and the unit comes from the "_units"
			// attribute.
			result.ValueType = param.UnitType;
			result.UnitType = AttributeValue(param.Attributes, "_units");
			List<TOCCategoryParameter> subs = new List<TOCCategoryParameter>();
			if (param.CategoryParameter1 != null)
				foreach (CategoryParameter sub in param.CategoryParameter1)
					subs.Add(ToTocParameter(sub, lang));
			result.SubParameters = subs.ToArray();
			return result;
		}

		private static TOCCategory ToTocCategory(Store store, CategoryRow row, string lang)
		{
			TOCCategory cat = new TOCCategory();
			cat.InternalName = row.InternalName;
			// Falls back to the library's default language; null when neither language has a name.
			cat.DisplayName = NameIn(row.Names, lang) ?? NameIn(row.Names, store.Info.DefaultLanguage);
			cat.Hidden = row.Hidden;
			cat.HiddenSpecified = true;
			cat.Library = store.Info.LibraryId;
			cat.RevisionId = row.Revision;
			// LastChange is UTC, so the "u" pattern's trailing Z is accurate.
			cat.VersionTime = row.LastChange.ToString("u");
			List<TOCCategoryParameter> parameters = new List<TOCCategoryParameter>();
			foreach (CategoryParameter param in row.Parameters)
				parameters.Add(ToTocParameter(param, lang));
			cat.Parameters = parameters.ToArray();
			List<TOCFamilyRef> families = new List<TOCFamilyRef>();
			// With a null filter, every family whose FamilyIndex lists this category.
			foreach (Guid family in store.FamiliesOf(row.InternalName, null))
			{
				TOCFamilyRef reference = new TOCFamilyRef();
				reference.InternalName = family;
				families.Add(reference);
			}
			cat.Families = families.ToArray();
			List<TOCCategory> subs = new List<TOCCategory>();
			foreach (CategoryRow sub in store.Children(row.InternalName, false))
				subs.Add(ToTocCategory(store, sub, lang));
			cat.SubCategories = subs.ToArray();
			return cat;
		}

		public TableOfContents GetTableOfContents2(SecurityContext secCtxt, string libName, string lang)
		{
			using (Store store = new Store(libName))
			{
				// Null for an unknown library or an empty Info table.
				if (store.Info == null)
					return null;
				TableOfContents toc = new TableOfContents();
				toc.lang = lang;
				TOCLibrary library = new TOCLibrary();
				// The library's LibraryName is used as the display name here, not its DisplayName.
				library.DisplayName = store.Info.LibraryName;
				library.InternalName = store.Info.LibraryId;
				library.RevisionId = store.Info.RevisionId;
				toc.Libraries = new TOCLibrary[] { library };
				List<TOCCategory> cats = new List<TOCCategory>();
				// Only roots go here; deeper categories are nested by ToTocCategory.
				foreach (CategoryRow row in store.Children(Guid.Empty, false))
					cats.Add(ToTocCategory(store, row, lang));
				toc.Categories = cats.ToArray();
				List<TOCFamily> families = new List<TOCFamily>();
				foreach (object[] row in store.Families())
				{
					TOCFamily family = new TOCFamily();
					family.InternalName = ToGuid(row[0]);
					family.RevisionId = ToGuid(row[1]);
					family.LastModifiedTime = (string)row[2];
					family.Library = store.Info.LibraryId;
					// Falls back to the default language when the requested one has no strings.
					FamilyText text = store.Family(family.InternalName, lang, true);
					family.DisplayName = text.DisplayName;
					family.Description = text.Description;
					family.Manufacturer = text.Manufacturer;
					family.StandardsOrg = text.StandardsOrg;
					family.FromSource = ToGuid(row[3]);
					family.SourceMoniker = ToGuid(row[4]);
					family.SourceRevisionId = ToGuid(row[5]);
					// A NULL SrcActive reads as false.
					family.SourceActive = row[6] != null && (long)row[6] != 0;
					// All four flags follow whether a source library is stored.
					family.FromSourceSpecified = family.SourceMonikerSpecified = family.SourceRevisionIdSpecified = family.SourceActiveSpecified = row[3] != null;
					families.Add(family);
				}
				toc.Families = families.ToArray();
				return toc;
			}
		}

		/// <summary>
		/// The tables of contents of the libraries with those ids, merged; unknown ids are passed
		/// over, and null comes back when none is known.
		/// </summary>
		public TableOfContents GetMergedTableOfContents(SecurityContext secCtxt, string lang, long[] libIds)
		{
			List<TableOfContents> tocs = new List<TableOfContents>();
			foreach (long libId in libIds)
			{
				KnowledgeLibrary.KnowledgeLibrary lib = FindById(libId);
				// Unknown ids are skipped; each known library is read by its name.
				if (lib != null)
					tocs.Add(GetTableOfContents2(secCtxt, lib.Name, lang));
			}
			return tocs.Count == 0 ? null : ContentServiceMethods.MergeToc(tocs);
		}
		#endregion

		#region Queries
		public Guid[] GetCategoriesByFamily(SecurityContext secCtx, string libName, Guid familyId)
		{
			using (Store store = new Store(libName))
			{
				FamilyText text = store.Family(familyId, "", false);
				// Empty for an unknown family.
				return text == null ? new Guid[0] : text.Categories.ToArray();
			}
		}

		public Guid[] GetFamiliesByCategory(SecurityContext secCtx, string libName, Guid categoryId, DBFilter filter)
		{
			using (Store store = new Store(libName))
				return store.FamiliesOf(categoryId, filter).ToArray();
		}

		public Guid GetParentCategory(SecurityContext secCtx, string libName, Guid categoryId)
		{
			using (Store store = new Store(libName))
			{
				CategoryRow row = store.Category(categoryId);
				// Guid.Empty both for a root category and for an unknown one.
				return row == null ? Guid.Empty : row.Parent;
			}
		}

		public Guid[] GetCategoryRoots(SecurityContext secCtxt, string libName, DBFilter filter)
		{
			using (Store store = new Store(libName))
				return store.Filtered(store.Children(Guid.Empty, false), filter);
		}

		public Guid[] GetCategoriesByParent(SecurityContext secCtxt, string libName, Guid parentCat, bool recursive, DBFilter filter)
		{
			using (Store store = new Store(libName))
				return store.Filtered(store.Children(parentCat, recursive), filter);
		}

		/// <summary>
		/// The category's own parameters, then, when all are asked for, those of its ancestors.
		/// </summary>
		public Guid[] GetCategoryParametersByCategory(SecurityContext secCtx, string libName, Guid categoryId, bool allCategoryParameters)
		{
			List<Guid> result = new List<Guid>();
			using (Store store = new Store(libName))
			{
				// For example, with C under B under root A, asking for C with all set gives C's,
				// B's and then A's parameters; the walk ends because Category(Guid.Empty) is null.
				for (CategoryRow row = store.Category(categoryId); row != null; row = allCategoryParameters ? store.Category(row.Parent) : null)
					foreach (CategoryParameter param in row.Parameters)
						result.Add(param.InternalName);
			}
			return result.ToArray();
		}

		public Guid[] GetCategoryParametersByParameter(SecurityContext secCtx, string libName, Guid parameterId)
		{
			List<Guid> result = new List<Guid>();
			// Only top-level parameters have rows, so nested sub-parameters are never found here.
			foreach (object[] row in Rows(libName, "SELECT InternalName FROM Parameters WHERE BaseParamName = $0 ORDER BY rowid", parameterId.ToString()))
				result.Add(ToGuid(row[0]));
			return result.ToArray();
		}

		public string[] GetCategoryPropertyValues(SecurityContext secCtxt, string libName, Guid[] catIds, Guid[] propIds, string lang)
		{
			CheckPairs(catIds.Length, propIds);
			string[] result = new string[catIds.Length];
			using (Store store = new Store(libName))
			{
				for (int i = 0; i < catIds.Length; i++)
				{
					CategoryRow row = store.Category(catIds[i]);
					// Unknown categories give null; otherwise catIds[i] is paired with propIds[i].
					result[i] = row == null ? null : PropertyValue(row.DisplayNameId, row.Names, row.Attributes, propIds[i], lang);
				}
			}
			return result;
		}

		public string[] GetCategoryParameterPropertyValues(SecurityContext secCtx, string libName, Guid[] catParamIds, Guid[] props, string lang)
		{
			CheckPairs(catParamIds.Length, props);
			string[] result = new string[catParamIds.Length];
			using (Store store = new Store(libName))
			{
				for (int i = 0; i < catParamIds.Length; i++)
				{
					CategoryParameter param = store.Parameter(catParamIds[i]);
					result[i] = param == null ? null : PropertyValue(param.DisplayNameId, param.DisplayName, param.Attributes, props[i], lang);
				}
			}
			return result;
		}

		public string[] GetFamilyPropertyValues(SecurityContext secCtx, string libName, Guid[] familyIds, Guid[] props, string lang)
		{
			CheckPairs(familyIds.Length, props);
			string[] result = new string[familyIds.Length];
			using (Store store = new Store(libName))
			{
				for (int i = 0; i < familyIds.Length; i++)
				{
					// No fallback, so properties come from FamilyIndex and the strings of exactly
					// lang.
					FamilyText text = store.Family(familyIds[i], lang, false);
					string value = null;
					if (text != null)
						text.Properties.TryGetValue(props[i], out value);
					result[i] = value;
				}
			}
			return result;
		}

		public CategoryParameterValue[] GetFamilyRowCatParams(SecurityContext secCtx, string libraryName, Guid[] familyMonikers, string[] rowIds, Guid[] paramMonikers, string language)
		{
			CheckPairs(familyMonikers.Length, rowIds, paramMonikers);
			CategoryParameterValue[] result = new CategoryParameterValue[familyMonikers.Length];
			using (Store store = new Store(libraryName))
			{
				for (int i = 0; i < familyMonikers.Length; i++)
				{
					FamilyText text = store.Family(familyMonikers[i], language, false);
					result[i] = new CategoryParameterValue();
					result[i].FamilyId = familyMonikers[i];
					result[i].RowId = rowIds[i];
					result[i].ParameterId = paramMonikers[i];
					// Null for an unknown family, row or parameter.
					result[i].Value = text == null ? null : text.Row(rowIds[i], paramMonikers[i]);
				}
			}
			return result;
		}

		/// <summary>
		/// Tree type 0: the paths from the roots to each category that holds the family; 1: those
		/// categories alone.
		/// </summary>
		public string GetCategoryTreeByFamily(SecurityContext secCtxt, string libName, Guid family, int treeType, string lang)
		{
			// The tree type is checked before any library is opened.
			if (treeType != 0 && treeType != 1)
				throw new ArgumentException("Unknown tree type: " + treeType);
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement("Categories"));
			using (Store store = new Store(libName))
			{
				FamilyText text = store.Family(family, "", false);
				List<Guid> shown = new List<Guid>();
				foreach (Guid holder in text == null ? new List<Guid>() : text.Categories)
				{
					// With type 0, ancestors are added too, and a category already shown stops the
					// climb. For example, a family in C (under B under A) and in D (under B) gives
					// C, B, A, D.
					for (CategoryRow row = store.Category(holder); row != null && !shown.Contains(row.InternalName); row = treeType == 0 ? store.Category(row.Parent) : null)
						shown.Add(row.InternalName);
				}
				// Type 0 starts at the roots and nests; type 1 lists every category in Id order,
				// and only those shown are kept.
				AppendTree(doc.DocumentElement, store, treeType == 0 ? store.Children(Guid.Empty, false) : store.Categories, shown, treeType == 0, lang);
			}
			return doc.OuterXml;
		}

		private static void AppendTree(XmlElement parent, Store store, List<CategoryRow> rows, List<Guid> shown, bool nested, string lang)
		{
			foreach (CategoryRow row in rows)
			{
				// In nested mode an unshown category is skipped along with its subtree; every
				// shown category's ancestors are shown, so nothing is lost.
				if (!shown.Contains(row.InternalName))
					continue;
				XmlElement element = parent.OwnerDocument.CreateElement("Category");
				element.SetAttribute("InternalName", row.InternalName.ToString());
				element.SetAttribute("DisplayName", NameIn(row.Names, lang));
				parent.AppendChild(element);
				if (nested)
					AppendTree(element, store, store.Children(row.InternalName, false), shown, true, lang);
			}
		}
		#endregion

		#region Search
		private static XmlElement SearchResult(int searchType)
		{
			// Each result gets a document of its own, and the caller receives its root element.
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("SearchResult");
			root.SetAttribute("SearchType", searchType.ToString());
			doc.AppendChild(root);
			return root;
		}

		private static XmlElement AppendFamily(XmlElement result, Guid family)
		{
			XmlElement element = result.OwnerDocument.CreateElement("Family");
			element.SetAttribute("InternalName", family.ToString());
			result.AppendChild(element);
			return element;
		}

		/// <summary>
		/// Compares by the operator; numbers compare as numbers, other text ordinally.
		/// </summary>
		private static bool Matches(string value, string op, string wanted)
		{
			if (op == "contains")
				return value.IndexOf(wanted ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
			double left, right;
			// When both sides parse as invariant numbers, "10" > "9" because 10 > 9; as text,
			// ordinally, "10" < "9".
			int order = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out left) &&
				double.TryParse(wanted, NumberStyles.Float, CultureInfo.InvariantCulture, out right) ? left.CompareTo(right) : string.CompareOrdinal(value, wanted);
			switch (op)
			{
				case "=": return order == 0;
				case "<>": return order != 0;
				case "<": return order < 0;
				case ">": return order > 0;
				case "<=": return order <= 0;
				case ">=": return order >= 0;
			}
			// Every operator other than "contains" and the six comparisons ends here.
			throw new ArgumentException("Unknown operator: " + op);
		}

		/// <summary>
		/// Families of the query's category (and its subcategories when recurse; all families for
		/// Guid.Empty) with the rows whose parameter value matches.
		/// </summary>
		public XmlNode Search(SecurityContext secCtxt, string libName, ContentQuery query, bool recurse)
		{
			// An unknown operator is refused even when there is no row to compare.
			Matches("", query.Operator, "");
			XmlElement result = SearchResult(1);
			using (Store store = new Store(libName))
			{
				List<Guid> families = new List<Guid>();
				// Guid.Empty searches every family in the library.
				if (query.Category == Guid.Empty)
					families = store.FamilyIds();
				else
				{
					// The category is placed first, ahead of its descendants; an unknown category
					// is null and skipped, and families are kept once each, in first-seen order.
					List<CategoryRow> cats = recurse ? store.Children(query.Category, true) : new List<CategoryRow>();
					cats.Insert(0, store.Category(query.Category));
					foreach (CategoryRow cat in cats)
						if (cat != null)
							foreach (Guid family in store.FamiliesOf(cat.InternalName, null))
								if (!families.Contains(family))
									families.Add(family);
				}
				foreach (Guid family in families)
				{
					// Rows come from FamilyIndex together with the strings in the query language,
					// with no fallback.
					FamilyText text = store.Family(family, query.Language, false);
					XmlElement element = null;
					// Rows are tested in first-seen order, and a family with no matching row is
					// left out of the result.
					foreach (string rowId in text.RowIds)
					{
						string value = text.Row(rowId, query.Parameter);
						if (value == null || !Matches(value, query.Operator, query.Value))
							continue;
						// The Family element is created on the first matching row, so each family
						// appears once.
						if (element == null)
							element = AppendFamily(result, family);
						XmlElement row = result.OwnerDocument.CreateElement("Row");
						row.SetAttribute("Id", rowId);
						element.AppendChild(row);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Families whose FamilyStrings in the query's language hold its text, case-insensitive.
		/// </summary>
		public XmlNode SearchFullText(SecurityContext secCtxt, string libName, ContentQuery query)
		{
			XmlElement result = SearchResult(2);
			using (Store store = new Store(libName))
			{
				foreach (Guid family in store.FamilyIds())
				{
					// Only the strings in exactly that language, ignoring case; families without
					// them are skipped, and FamilyIndex is never searched.
					byte[] data = store.Aspect(family, FAMILY_STRINGS, query.Language);
					if (data == null)
						continue;
					FamilyText strings = new FamilyText();
					strings.Read(data);
					// Properties, display name, description and row values are searched;
					// manufacturer and standards organization are not.
					List<string> values = new List<string>(strings.Properties.Values);
					values.Add(strings.DisplayName);
					values.Add(strings.Description);
					foreach (Dictionary<Guid, string> row in strings.Rows.Values)
						values.AddRange(row.Values);
					foreach (string value in values)
					{
						// An empty Text matches every family that has strings in the language, and
						// a null Text throws.
						if (value != null && value.IndexOf(query.Text, StringComparison.OrdinalIgnoreCase) >= 0)
						{
							AppendFamily(result, family);
							// One match is enough to add the family, once.
							break;
						}
					}
				}
			}
			return result;
		}
		#endregion
	}
}
