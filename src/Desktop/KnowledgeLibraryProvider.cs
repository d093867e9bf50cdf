using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using CCServerProxies.Cache.Utils;
using CCServerProxies.KnowledgeLibrary;
using CCServerProxies.Security;

namespace CCServerProxies.Desktop
{
	//Summary
	// The knowledge libraries on this machine: a registry database in LibraryFolder lists the
	// libraries, and each library keeps its content in a database of its own beside it.
	//
	public class KnowledgeLibraryProvider : KnowledgeLibrary.Interface
	{
		private const string REGISTRY = "Registry.db";
		/// <summary>
		/// Runs on every OpenRegistry call, and IF NOT EXISTS keeps it harmless on an existing
		/// file. Name is UNIQUE with NOCASE collation, so lookups by name ignore case, and an
		/// insert that differs from an existing name only in case fails.
		/// </summary>
		private const string REGISTRY_SCHEMA =
			"CREATE TABLE IF NOT EXISTS Libraries(Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL UNIQUE COLLATE NOCASE, " +
			"LibraryGuid TEXT NOT NULL, PartitionId TEXT, CreateDate TEXT NOT NULL, CreateUserId INTEGER NOT NULL);";
		/// <summary>
		/// Runs only in AddKnowledgeLibrary, on a new file. These CREATE TABLE statements have no
		/// IF NOT EXISTS and would fail on a database that already has the tables.
		/// </summary>
		private const string LIBRARY_SCHEMA =
			"CREATE TABLE Info(LibraryId TEXT, LibraryName TEXT, DisplayName TEXT, DefaultLanguage TEXT, DisplayVersion TEXT, Icon TEXT, " +
			"ReadOnly INTEGER, RevisionId TEXT, SupportsFullText INTEGER, Attributes TEXT);" +
			"CREATE TABLE Domains(Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL UNIQUE, Hidden INTEGER NOT NULL, Version TEXT NOT NULL);" +
			"CREATE TABLE Categories(Id INTEGER PRIMARY KEY AUTOINCREMENT, InternalName TEXT NOT NULL UNIQUE, DomainId INTEGER NOT NULL, " +
			"Parent TEXT NOT NULL, DisplayNameId TEXT, DisplayNames TEXT, Icon BLOB, Attributes TEXT, Revision TEXT NOT NULL, LastChange TEXT NOT NULL);" +
			"CREATE TABLE Parameters(Category TEXT NOT NULL, InternalName TEXT NOT NULL, BaseParamName TEXT NOT NULL, Data TEXT NOT NULL, " +
			"PRIMARY KEY(Category, InternalName));" +
			"CREATE TABLE Families(Id INTEGER PRIMARY KEY AUTOINCREMENT, InternalName TEXT NOT NULL UNIQUE, RevisionId TEXT NOT NULL, " +
			"LastChange TEXT NOT NULL, Dirty INTEGER NOT NULL, SrcLibrary TEXT, SrcMoniker TEXT, SrcRevisionId TEXT, SrcActive INTEGER);" +
			"CREATE TABLE Aspects(Family TEXT NOT NULL, Name TEXT NOT NULL, IdxName TEXT NOT NULL, Format TEXT, Data BLOB, " +
			"PRIMARY KEY(Family, Name, IdxName));";

		private static string m_libraryFolder = null;
		private static Dictionary<string, string> m_options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// The folder of the library databases; by default a Libraries folder beside the cache
		/// root folder.
		/// </summary>
		public static string LibraryFolder
		{
			get
			{
				// The trailing separator is trimmed so GetDirectoryName yields the cache root's
				// parent. For C:\Data\Cache\ the trim gives C:\Data\Cache, its parent is C:\Data,
				// and the folder is C:\Data\Libraries. Without the trim the folder would be
				// C:\Data\Cache\Libraries.
				if (m_libraryFolder == null)
					m_libraryFolder = Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(CacheUtil.CacheRootFolder)), "Libraries");
				return m_libraryFolder;
			}
			set
			{
				// Setting null brings back the default on the next read. The folder is created
				// only when a registry connection is opened.
				m_libraryFolder = value;
			}
		}

		/// <summary>
		/// The context is ignored and each call gets a new instance, but all the state is static,
		/// so every instance sees the same libraries and options.
		/// </summary>
		internal static KnowledgeLibrary.Interface Factory(SecurityContext secCtxt)
		{
			return new KnowledgeLibraryProvider();
		}

		#region Databases
		/// <summary>
		/// Each call creates the folder, the file and the Libraries table if they are missing, then
		/// returns an open connection that the callers here dispose with using.
		/// </summary>
		internal static SqliteConnection OpenRegistry()
		{
			Directory.CreateDirectory(LibraryFolder);
			SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(LibraryFolder, REGISTRY));
			conn.Open();
			Execute(conn, REGISTRY_SCHEMA);
			return conn;
		}

		private static string LibraryFile(long id)
		{
			return Path.Combine(LibraryFolder, "Library" + id + ".db");
		}

		/// <summary>
		/// Opens the database of the named library, with the options that SetInternalOption set;
		/// null when there is no such library.
		/// </summary>
		internal static SqliteConnection OpenLibrary(string libraryName)
		{
			KnowledgeLibrary.KnowledgeLibrary lib = FindByName(libraryName);
			if (lib == null)
				return null;
			SqliteConnection conn = new SqliteConnection("Data Source=" + LibraryFile(lib.Id));
			conn.Open();
			lock (m_options)
			{
				foreach (KeyValuePair<string, string> option in m_options)
					Execute(conn, "PRAGMA " + option.Key + " = " + option.Value);
			}
			return conn;
		}

		internal static SqliteCommand Command(SqliteConnection conn, string sql, params object[] args)
		{
			SqliteCommand cmd = conn.CreateCommand();
			cmd.CommandText = sql;
			for (int i = 0; i < args.Length; i++)
				cmd.Parameters.AddWithValue("$" + i, args[i] == null ? DBNull.Value : args[i]);
			return cmd;
		}

		internal static int Execute(SqliteConnection conn, string sql, params object[] args)
		{
			using (SqliteCommand cmd = Command(conn, sql, args))
				return cmd.ExecuteNonQuery();
		}

		internal static object Scalar(SqliteConnection conn, string sql, params object[] args)
		{
			using (SqliteCommand cmd = Command(conn, sql, args))
			{
				object result = cmd.ExecuteScalar();
				// ExecuteScalar also gives null when there are no rows, so both "no row" and "NULL
				// column" come back as null.
				return result == DBNull.Value ? null : result;
			}
		}

		/// <summary>
		/// The where text is spliced into the SQL as written, and its values go through args. ORDER
		/// BY Id puts the lowest Id first, so a Find method that takes the first row gets the
		/// oldest match.
		/// </summary>
		private static List<KnowledgeLibrary.KnowledgeLibrary> Query(string where, params object[] args)
		{
			List<KnowledgeLibrary.KnowledgeLibrary> result = new List<KnowledgeLibrary.KnowledgeLibrary>();
			using (SqliteConnection conn = OpenRegistry())
			using (SqliteCommand cmd = Command(conn, "SELECT Id, Name, LibraryGuid, PartitionId, CreateDate, CreateUserId FROM Libraries " + where + " ORDER BY Id", args))
			using (SqliteDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
				{
					KnowledgeLibrary.KnowledgeLibrary lib = new KnowledgeLibrary.KnowledgeLibrary();
					lib.Id = reader.GetInt64(0);
					lib.Name = reader.GetString(1);
					lib.LibraryGuid = new Guid(reader.GetString(2));
					lib.PartitionId = reader.IsDBNull(3) ? null : reader.GetString(3);
					// AddKnowledgeLibrary stores the date in the round-trip "o" format.
					// RoundtripKind reads it back as UTC rather than as local time.
					lib.CreateDate = DateTime.Parse(reader.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind);
					lib.CreateUserId = reader.GetInt64(5);
					result.Add(lib);
				}
			}
			return result;
		}

		internal static KnowledgeLibrary.KnowledgeLibrary FindByName(string libraryName)
		{
			List<KnowledgeLibrary.KnowledgeLibrary> libs = Query("WHERE Name = $0", libraryName);
			return libs.Count == 0 ? null : libs[0];
		}

		internal static KnowledgeLibrary.KnowledgeLibrary FindById(long id)
		{
			List<KnowledgeLibrary.KnowledgeLibrary> libs = Query("WHERE Id = $0", id);
			return libs.Count == 0 ? null : libs[0];
		}

		internal static KnowledgeLibrary.KnowledgeLibrary FindByGuid(Guid libraryGuid)
		{
			// The schema does not make LibraryGuid unique, so when several rows share a Guid, the
			// one with the lowest Id is returned.
			List<KnowledgeLibrary.KnowledgeLibrary> libs = Query("WHERE LibraryGuid = $0", libraryGuid.ToString());
			return libs.Count == 0 ? null : libs[0];
		}

		private static KnowledgeLibrary.KnowledgeLibrary Existing(string libraryName)
		{
			KnowledgeLibrary.KnowledgeLibrary lib = FindByName(libraryName);
			if (lib == null)
				throw new ArgumentException("Unknown library: " + libraryName);
			return lib;
		}

		/// <summary>
		/// Fills the slot of an input that has no match, so each result stays at the index of its
		/// input. Only Id is set.
		/// </summary>
		private static KnowledgeLibrary.KnowledgeLibrary Missing()
		{
			KnowledgeLibrary.KnowledgeLibrary lib = new KnowledgeLibrary.KnowledgeLibrary();
			lib.Id = -1;
			return lib;
		}

		/// <summary>
		/// Throws ArgumentException for an unknown name, where OpenLibrary would return null.
		/// </summary>
		private static void RunOnLibrary(string libraryName, string sql)
		{
			using (SqliteConnection conn = OpenLibrary(libraryName))
			{
				if (conn == null)
					throw new ArgumentException("Unknown library: " + libraryName);
				Execute(conn, sql);
			}
		}
		#endregion

		#region Interface
		public KnowledgeLibrary.KnowledgeLibrary AddKnowledgeLibrary(SecurityContext secCtxt, string libraryName, Guid libraryGuid, string partitionId)
		{
			if (FindByName(libraryName) != null)
				throw new ArgumentException("A library of this name exists: " + libraryName);
			long id;
			using (SqliteConnection conn = OpenRegistry())
			{
				Execute(conn, "INSERT INTO Libraries(Name, LibraryGuid, PartitionId, CreateDate, CreateUserId) VALUES($0, $1, $2, $3, 0)",
					libraryName, libraryGuid.ToString(), partitionId, DateTime.UtcNow.ToString("o"));
				// last_insert_rowid is read on the same connection right after the insert, so it
				// gives the new row's Id.
				id = (long)Scalar(conn, "SELECT last_insert_rowid()");
			}
			// Removes any file already at this Id's path, so LIBRARY_SCHEMA runs on an empty
			// database. File.Delete does nothing when no file is there.
			File.Delete(LibraryFile(id));
			// The registry row has to exist before this point, because OpenLibrary finds the file
			// through the registry. The Info row gets a fresh RevisionId, starts writable, has
			// full text on, and uses en-us as its language.
			using (SqliteConnection conn = OpenLibrary(libraryName))
			{
				Execute(conn, LIBRARY_SCHEMA);
				Execute(conn, "INSERT INTO Info(LibraryId, LibraryName, DisplayName, DefaultLanguage, ReadOnly, RevisionId, SupportsFullText) VALUES($0, $1, $1, 'en-us', 0, $2, 1)",
					libraryGuid.ToString(), libraryName, Guid.NewGuid().ToString());
			}
			return FindById(id);
		}

		public void DeleteLibraryById(SecurityContext secCtxt, long libraryId)
		{
			KnowledgeLibrary.KnowledgeLibrary lib = FindById(libraryId);
			if (lib == null)
				throw new ArgumentException("Unknown library: " + libraryId);
			DeleteLibraryByName(secCtxt, lib.Name);
		}

		public void DeleteLibraryByName(SecurityContext secCtxt, string libraryName)
		{
			KnowledgeLibrary.KnowledgeLibrary lib = Existing(libraryName);
			using (SqliteConnection conn = OpenRegistry())
				Execute(conn, "DELETE FROM Libraries WHERE Id = $0", lib.Id);
			// Pooled connections keep the library file open, so the pools are cleared before the
			// file is deleted. The registry row goes first, so if the file delete throws, the file
			// is left with no registry row.
			SqliteConnection.ClearAllPools();
			File.Delete(LibraryFile(lib.Id));
		}

		public KnowledgeLibrary.KnowledgeLibrary[] GetAllKnowledgeLibraries(SecurityContext secCtxt)
		{
			return Query("").ToArray();
		}

		public KnowledgeLibrary.KnowledgeLibrary[] FindKnowledgeLibrariesByIds(SecurityContext secCtxt, long[] ids)
		{
			// result[i] belongs to ids[i], and a repeated id gives a repeated entry.
			KnowledgeLibrary.KnowledgeLibrary[] result = new KnowledgeLibrary.KnowledgeLibrary[ids.Length];
			for (int i = 0; i < ids.Length; i++)
				result[i] = FindById(ids[i]) ?? Missing();
			return result;
		}

		public KnowledgeLibrary.KnowledgeLibrary[] FindKnowledgeLibrariesByNames(SecurityContext secCtxt, string[] libnames)
		{
			KnowledgeLibrary.KnowledgeLibrary[] result = new KnowledgeLibrary.KnowledgeLibrary[libnames.Length];
			for (int i = 0; i < libnames.Length; i++)
				result[i] = FindByName(libnames[i]) ?? Missing();
			return result;
		}

		public KnowledgeLibrary.KnowledgeLibrary[] FindKnowledgeLibrariesByPartitionId(SecurityContext secCtxt, string partitionId)
		{
			// A null partitionId returns no libraries, because SQL equality with NULL is never
			// true.
			return Query("WHERE PartitionId = $0", partitionId).ToArray();
		}

		public KnowledgeLibrary.KnowledgeLibrary[] FindKnowledgeLibraries(SecurityContext secCtxt, Guid[] libraryGuids, string partitionId)
		{
			KnowledgeLibrary.KnowledgeLibrary[] result = new KnowledgeLibrary.KnowledgeLibrary[libraryGuids.Length];
			for (int i = 0; i < libraryGuids.Length; i++)
			{
				// Both the Guid and the partition must match. With a null partitionId no row
				// matches, so every slot gets Id -1.
				List<KnowledgeLibrary.KnowledgeLibrary> libs = Query("WHERE LibraryGuid = $0 AND PartitionId = $1", libraryGuids[i].ToString(), partitionId);
				result[i] = libs.Count == 0 ? Missing() : libs[0];
			}
			return result;
		}

		public LibraryPartition[] GetAllLibraryPartitions(SecurityContext secCtxt)
		{
			List<LibraryPartition> result = new List<LibraryPartition>();
			List<string> ids = new List<string>();
			using (SqliteConnection conn = OpenRegistry())
			using (SqliteCommand cmd = Command(conn, "SELECT DISTINCT PartitionId FROM Libraries WHERE PartitionId IS NOT NULL ORDER BY PartitionId"))
			using (SqliteDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
					ids.Add(reader.GetString(0));
			}
			// The current partition is always listed, even when no library is in it. It is
			// appended after the sorted ones: with registry partitions A and B and current
			// partition C, the result is A, B, C, and only C is active.
			if (!ids.Contains(KnowledgeLibraryServiceMethods.CurrentPartitionId))
				ids.Add(KnowledgeLibraryServiceMethods.CurrentPartitionId);
			foreach (string id in ids)
			{
				LibraryPartition partition = new LibraryPartition();
				partition.PartitionId = id;
				partition.IsActive = id == KnowledgeLibraryServiceMethods.CurrentPartitionId;
				result.Add(partition);
			}
			return result.ToArray();
		}

		public void AnalyzeDatabase(SecurityContext secCtxt, string libraryName)
		{
			RunOnLibrary(libraryName, "ANALYZE");
		}

		public void VacuumDatabase(SecurityContext secCtxt, string libraryName)
		{
			RunOnLibrary(libraryName, "VACUUM");
		}

		/// <summary>
		/// Sets an SQLite pragma on every library database opened from now on; false when SQLite
		/// has no pragma of that name.
		/// </summary>
		public bool SetInternalOption(string key, string value)
		{
			// A pragma value can't be a parameter, so only a plain word or number is taken.
			if (value == null || !System.Text.RegularExpressions.Regex.IsMatch(value, "^[A-Za-z0-9_-]+$"))
				return false;
			using (SqliteConnection conn = new SqliteConnection("Data Source=:memory:"))
			{
				conn.Open();
				if ((long)Scalar(conn, "SELECT count(*) FROM pragma_pragma_list WHERE name = lower($0)", key) == 0)
					return false;
				// The value is checked on a scratch database before it is kept.
				Execute(conn, "PRAGMA " + key + " = " + value);
			}
			// The key is stored as given; because the dictionary ignores case, a later set under
			// another casing replaces this value.
			lock (m_options)
				m_options[key] = value;
			return true;
		}

		public void MigrateKnowledgeLibrary(SecurityContext secCtxt, string libraryName)
		{
			// Throws for an unknown name. The library file is left as it is; only the registry's
			// partition for the library changes, to the current one.
			KnowledgeLibrary.KnowledgeLibrary lib = Existing(libraryName);
			using (SqliteConnection conn = OpenRegistry())
				Execute(conn, "UPDATE Libraries SET PartitionId = $0 WHERE Id = $1", KnowledgeLibraryServiceMethods.CurrentPartitionId, lib.Id);
		}
		#endregion
	}
}
