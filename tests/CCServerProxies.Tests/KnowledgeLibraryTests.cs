/*
 * Exercises the knowledge-library registry through KnowledgeLibraryServiceMethods against a local
 * desktop store: adding, listing, finding, deleting, migrating and maintaining libraries. Every
 * test gets its own TestEnvironment, because xUnit builds a new class instance per test and calls
 * Dispose afterwards; Ctx is that environment's security context. Libraries are made either with
 * m_env.CreateLibrary, which places them in the current partition, or with AddKnowledgeLibrary and
 * an explicit partition id such as "AI2026". Several assertions cross-check the registry against
 * ContentServiceMethods.GetLibraryInfo and CacheManager, so a change in one layer shows up here.
 */
using System;
using System.IO;
using CCServerProxies.Cache;
using CCServerProxies.Content;
using CCServerProxies.KnowledgeLibrary;
using CCServerProxies.Security;
using Xunit;

namespace CCServerProxies.Tests
{
	public class KnowledgeLibraryTests : IDisposable
	{
		/// <summary>
		/// A fresh environment per test: xUnit constructs the class once per [Fact], so libraries
		/// made in one test never appear in another.
		/// </summary>
		private TestEnvironment m_env = new TestEnvironment();
		private SecurityContext Ctx { get { return m_env.Context; } }

		public void Dispose()
		{
			m_env.Dispose();
		}

		[Fact]
		public void AddCreatesLibraryInPartition()
		{
			Guid guid = Guid.NewGuid();
			// The four-argument overload puts the library in the given partition, and the returned
			// object already carries the registry's id, which must be positive.
			KnowledgeLibrary.KnowledgeLibrary lib = KnowledgeLibraryServiceMethods.AddKnowledgeLibrary(Ctx, "Lib", guid, "AI2026");

			Assert.True(lib.Id > 0);
			Assert.Equal("Lib", lib.Name);
			Assert.Equal(guid, lib.LibraryGuid);
			Assert.Equal("AI2026", lib.PartitionId);
			// The new library is also visible to the content layer under the same name.
			Assert.Equal("Lib", ContentServiceMethods.GetLibraryInfo(Ctx, "Lib").LibraryName);
			// Reusing the GUID under another name is refused. Assert.Throws<Exception> matches
			// only the exact Exception type, so a derived exception type thrown here would fail
			// the test.
			Assert.Throws<Exception>(() => KnowledgeLibraryServiceMethods.AddKnowledgeLibrary(Ctx, "Old", guid));
		}

		[Fact]
		public void ListAndFindLibraries()
		{
			KnowledgeLibrary.KnowledgeLibrary a = m_env.CreateLibrary("A");
			KnowledgeLibrary.KnowledgeLibrary b = KnowledgeLibraryServiceMethods.AddKnowledgeLibrary(Ctx, "B", Guid.NewGuid(), "AI2026");

			// Only A and B exist, and the listing is expected with A first.
			Assert.Equal(new[] { "A", "B" }, Array.ConvertAll(KnowledgeLibraryServiceMethods.GetAllKnowledgeLibraries(Ctx), l => l.Name));
			// Lookups by id answer position for position: the unknown id 999 keeps its slot and
			// comes back as a placeholder with Id -1 instead of being dropped, so callers can pair
			// results with their input.
			KnowledgeLibrary.KnowledgeLibrary[] byIds = KnowledgeLibraryServiceMethods.FindKnowledgeLibrariesByIds(Ctx, new long[] { b.Id, 999, a.Id });
			Assert.Equal(new long[] { b.Id, -1, a.Id }, Array.ConvertAll(byIds, l => l.Id));
			// Name lookups follow the same positional rule, so "Nope" yields -1 at index 0.
			KnowledgeLibrary.KnowledgeLibrary[] byNames = KnowledgeLibraryServiceMethods.FindKnowledgeLibrariesByNames(Ctx, new[] { "Nope", "A" });
			Assert.Equal(new long[] { -1, a.Id }, Array.ConvertAll(byNames, l => l.Id));
			// Only B was added to AI2026 explicitly; A from CreateLibrary lives in another
			// partition, so this filter returns B alone.
			Assert.Equal("B", Assert.Single(KnowledgeLibraryServiceMethods.FindKnowledgeLibrariesByPartitionId(Ctx, "AI2026")).Name);
			// The GUID lookup is scoped to one partition: B sits in AI2026, not in the current
			// partition, so its slot holds -1 while A resolves.
			KnowledgeLibrary.KnowledgeLibrary[] byGuids = KnowledgeLibraryServiceMethods.FindKnowledgeLibraries(Ctx, new[] { a.LibraryGuid, b.LibraryGuid }, KnowledgeLibraryServiceMethods.CurrentPartitionId);
			Assert.Equal(new long[] { a.Id, -1 }, Array.ConvertAll(byGuids, l => l.Id));
			// CacheManager maps a library GUID back to its name.
			Assert.Equal("A", CacheManager.GetLibNameByGuid(Ctx, a.LibraryGuid));
		}

		[Fact]
		public void DeleteByIdAndByNameDropsDatabaseAndCacheEntry()
		{
			KnowledgeLibrary.KnowledgeLibrary a = m_env.CreateLibrary("A");
			m_env.CreateLibrary("B");
			m_env.CreateLibrary("../Kept");
			// All three libraries exist before deletion, including the one whose name is a
			// relative path.
			Assert.NotNull(ContentServiceMethods.GetLibraryInfo(Ctx, "A"));
			Assert.NotNull(ContentServiceMethods.GetLibraryInfo(Ctx, "B"));
			Assert.NotNull(ContentServiceMethods.GetLibraryInfo(Ctx, "../Kept"));
			// A name that climbs out of the host's cache folder deletes nothing outside it.
			string outside = Path.Combine(m_env.Folder, "cache", "Kept", "keep.txt");
			Directory.CreateDirectory(Path.GetDirectoryName(outside));
			File.WriteAllText(outside, "");
			Cache.Objects.Library cached;
			// A is confirmed as cached first, so the later false proves that the delete evicted
			// it, not that it was never cached.
			Assert.True(CacheManager.GetLibraryFromCache(Ctx, "A", out cached));
			// A caller looks the library up by id first; that ties the cached entry to the id.
			Assert.Equal("A", KnowledgeLibraryServiceMethods.FindKnowledgeLibrariesByIds(Ctx, new[] { a.Id })[0].Name);

			// The three libraries are deleted by id, by plain name and by the path-like name.
			KnowledgeLibraryServiceMethods.DeleteLibraryById(Ctx, a.Id);
			KnowledgeLibraryServiceMethods.DeleteLibraryByName(Ctx, "B");
			KnowledgeLibraryServiceMethods.DeleteLibraryByName(Ctx, "../Kept");
			Assert.True(File.Exists(outside));

			Assert.False(CacheManager.GetLibraryFromCache(Ctx, "A", out cached));
			Assert.False(CacheManager.GetLibraryFromCache(Ctx, "B", out cached));
			Assert.Empty(KnowledgeLibraryServiceMethods.GetAllKnowledgeLibraries(Ctx));
			// Library databases live as .db files in LibraryFolder next to Registry.db; after the
			// three deletes only Registry.db may be left.
			Assert.Equal(new[] { "Registry.db" }, Array.ConvertAll(Directory.GetFiles(Desktop.KnowledgeLibraryProvider.LibraryFolder, "*.db"), Path.GetFileName));
			Assert.Null(ContentServiceMethods.GetLibraryInfo(Ctx, "A"));
		}

		[Fact]
		public void PartitionsAndMigration()
		{
			// Old is placed in the previous partition so that MigrateKnowledgeLibrary has
			// something to move.
			KnowledgeLibraryServiceMethods.AddKnowledgeLibrary(Ctx, "Old", Guid.NewGuid(), KnowledgeLibraryServiceMethods.PreviousPartitionId);

			LibraryPartition[] partitions = KnowledgeLibraryServiceMethods.GetAllLibraryPartitions(Ctx);
			// Partitions come back in the order AI2026, AI2027, and only the second is active.
			Assert.Equal(new[] { "AI2026", "AI2027" }, Array.ConvertAll(partitions, p => p.PartitionId));
			Assert.Equal(new[] { false, true }, Array.ConvertAll(partitions, p => p.IsActive));

			// Migration moves the library, found by name, into the current partition and leaves
			// the previous partition empty.
			KnowledgeLibraryServiceMethods.MigrateKnowledgeLibrary(Ctx, "Old");
			Assert.Equal(KnowledgeLibraryServiceMethods.CurrentPartitionId, KnowledgeLibraryServiceMethods.FindKnowledgeLibrariesByNames(Ctx, new[] { "Old" })[0].PartitionId);
			Assert.Empty(KnowledgeLibraryServiceMethods.FindKnowledgeLibrariesByPartitionId(Ctx, KnowledgeLibraryServiceMethods.PreviousPartitionId));
		}

		[Fact]
		public void MaintenanceAndInternalOptions()
		{
			m_env.CreateLibrary("A");
			// Both maintenance calls only have to run without error on an existing library.
			KnowledgeLibraryServiceMethods.AnalyzeDatabase(Ctx, "A");
			KnowledgeLibraryServiceMethods.VacuumDatabase(Ctx, "A");

			Assert.False(KnowledgeLibraryServiceMethods.SetInternalOption(Ctx, "no_such_pragma", "1"));
			Assert.True(KnowledgeLibraryServiceMethods.SetInternalOption(Ctx, "USER_VERSION", "7"));
			// The option is set without naming a library, yet it is read back from A's own SQLite
			// connection. Scalar yields a 64-bit integer, hence 7L. The finally block resets
			// user_version to 0 even if the read fails.
			try
			{
				using (Microsoft.Data.Sqlite.SqliteConnection conn = Desktop.KnowledgeLibraryProvider.OpenLibrary("A"))
					Assert.Equal(7L, Desktop.KnowledgeLibraryProvider.Scalar(conn, "PRAGMA user_version"));
			}
			finally
			{
				Assert.True(KnowledgeLibraryServiceMethods.SetInternalOption(Ctx, "user_version", "0"));
			}
		}

		[Fact]
		public void ErrorPathsThrowForTakenNameAndUnknownLibrary()
		{
			KnowledgeLibrary.KnowledgeLibrary a = m_env.CreateLibrary("A");
			// A second CreateLibrary with a taken name throws ArgumentException.
			Assert.Throws<ArgumentException>(() => m_env.CreateLibrary("A"));
			// a.Id + 100 is an id that no library has.
			Assert.Throws<ArgumentException>(() => KnowledgeLibraryServiceMethods.DeleteLibraryById(Ctx, a.Id + 100));
			Assert.Throws<ArgumentException>(() => KnowledgeLibraryServiceMethods.DeleteLibraryByName(Ctx, "Nope"));
			Assert.Throws<ArgumentException>(() => KnowledgeLibraryServiceMethods.MigrateKnowledgeLibrary(Ctx, "Nope"));
			Assert.Throws<ArgumentException>(() => KnowledgeLibraryServiceMethods.AnalyzeDatabase(Ctx, "Nope"));
			Assert.Throws<ArgumentException>(() => KnowledgeLibraryServiceMethods.VacuumDatabase(Ctx, "Nope"));
			// None of the failed calls added or removed a library; only A remains.
			Assert.Single(KnowledgeLibraryServiceMethods.GetAllKnowledgeLibraries(Ctx));
		}

		[Fact]
		public void IgnoreServiceReachesTheSameDesktopLibraries()
		{
			m_env.CreateLibrary("A");
			// An IgnoreService context built with the same RemoteHost still reaches the desktop
			// store, so it sees library A.
			SecurityContext ignore = new SecurityContext(SecurityContext.AccessOptionEnum.IgnoreService, Ctx.RemoteHost);
			Assert.Equal("A", Assert.Single(KnowledgeLibraryServiceMethods.GetAllKnowledgeLibraries(ignore)).Name);
		}
	}
}
