/*
 * Tests the family calls of ContentServiceMethods on Lib, mostly publishing packages built by
 * TestEnvironment.FamilyPackage. The tests cover library info, publish and update, families copied
 * or derived from another library and their links, adding and deleting aspects, the reading calls,
 * the dirty count, deletion, and the answers for an unknown library or family. As in the category
 * tests, edits made straight to the store show when the cache answers. The last test runs the
 * example program with tracing switched on and reads the dump files it leaves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using CCServerProxies.Cache.Utils;
using CCServerProxies.Content;
using CCServerProxies.Security;
using Xunit;

namespace CCServerProxies.Tests
{
	public class FamilyTests : IDisposable
	{
		private TestEnvironment m_env = new TestEnvironment();
		private SecurityContext Ctx { get { return m_env.Context; } }
		/// <summary>
		/// Each test instance gets a new family Guid.
		/// </summary>
		private Guid m_family = Guid.NewGuid();

		public FamilyTests()
		{
			m_env.CreateLibrary("Lib");
		}

		public void Dispose()
		{
			m_env.Dispose();
		}

		/// <summary>
		/// Publishes the family with no categories in the test language; publishing the same Guid
		/// again updates that family.
		/// </summary>
		private void Publish(Guid family, string name)
		{
			ContentServiceMethods.PublishPackage(Ctx, "Lib", TestEnvironment.Lang, TestEnvironment.FamilyPackage(family, name, "ISO", new Guid[0], ""));
		}

		/// <summary>
		/// Returns an empty string when the family or its strings for that language are gone.
		/// </summary>
		private string Strings(Guid family)
		{
			return ContentServiceMethods.GetStringsByIndex(Ctx, "Lib", family, "FamilyStrings", TestEnvironment.Lang);
		}

		[Fact]
		public void LibraryInfoIsReadUpdatedAndCached()
		{
			LibraryInfo info = ContentServiceMethods.GetLibraryInfo(Ctx, "Lib");
			Assert.Equal("Lib", info.DisplayName);
			Assert.Equal("en-us", info.DefaultLanguage);
			// GetLibraryId gives the same Guid as the library info.
			Assert.Equal(info.LibraryId, ContentServiceMethods.GetLibraryId(Ctx, "Lib"));

			// Changed in the store behind the cache, with no new revision: the cache answers.
			using (var conn = Desktop.KnowledgeLibraryProvider.OpenLibrary("Lib"))
				Desktop.KnowledgeLibraryProvider.Execute(conn, "UPDATE Info SET DisplayName = 'Behind'");
			// The name changed in the store is not seen, so the cache answered.
			Assert.Equal("Lib", ContentServiceMethods.GetLibraryInfo(Ctx, "Lib").DisplayName);

			info.DisplayName = "Shown";
			info.DisplayVersion = "2";
			// UpdateLibraryInfo returns the updated info.
			Assert.Equal("Shown", ContentServiceMethods.UpdateLibraryInfo(Ctx, "Lib", info).DisplayName);
			// The next read sees the update, so the update reached the cache.
			Assert.Equal("2", ContentServiceMethods.GetLibraryInfo(Ctx, "Lib").DisplayVersion);

			Guid before = ContentServiceMethods.GetTableOfContentsVersion(Ctx, "Lib");
			Publish(m_family, "Bolt");
			// A publish gives the table of contents a new version.
			Assert.NotEqual(before, ContentServiceMethods.GetTableOfContentsVersion(Ctx, "Lib"));
		}

		[Fact]
		public void PublishAddsThenUpdates()
		{
			Publish(m_family, "Bolt");
			// The family version is read with the library URI and the family type; after a publish
			// it is no longer Guid.Empty.
			Guid first = ContentServiceMethods.GetObjectVersion(Ctx, "Lib", m_family, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE);
			Assert.NotEqual(Guid.Empty, first);
			Assert.Contains("Bolt", Strings(m_family));

			Publish(m_family, "Screw");
			// Republishing the same Guid gives a new version but still only one family.
			Assert.NotEqual(first, ContentServiceMethods.GetObjectVersion(Ctx, "Lib", m_family, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE));
			Assert.Contains("Screw", Strings(m_family));
			Assert.Single(ContentServiceMethods.GetAllFamilies(Ctx, "Lib"));
		}

		[Fact]
		public void AddFamilyRecordsSourceAndRevision()
		{
			KnowledgeLibrary.KnowledgeLibrary source = m_env.CreateLibrary("Source");
			Guid srcRevision = Guid.NewGuid();
			// AddFamily takes the source library's numeric Id, and the link reports that library's
			// Guid.
			ContentServiceMethods.AddFamily(Ctx, "Lib", "en-us", m_family, source.Id, m_family, srcRevision, true,
				new[] { TestEnvironment.Aspect("Model", "") }, new[] { new byte[] { 9 } });
			DerivedFamilyLink link = ContentServiceMethods.GetDerivedFamilyLink(Ctx, "Lib", m_family.ToString());
			Assert.Equal(source.LibraryGuid, link.SrcLibrary);
			Assert.Equal(srcRevision, link.SrcRevisionId);

			Guid other = Guid.NewGuid();
			Guid srcLibrary = Guid.NewGuid();
			// AddFamilyFromLibrary takes the source library's Guid directly, and that library need
			// not exist.
			ContentServiceMethods.AddFamilyFromLibrary(Ctx, "Lib", "en-us", other, srcLibrary, other, srcRevision, false,
				new[] { TestEnvironment.Aspect("Model", "") }, new[] { new byte[] { 8 } });
			link = ContentServiceMethods.GetDerivedFamilyLink(Ctx, "Lib", other.ToString());
			Assert.Equal(srcLibrary, link.SrcLibrary);
			// Passing false here gives an inactive link.
			Assert.False(link.Active);
			byte[] data;
			ContentServiceMethods.GetFamilyAspect(Ctx, "Lib", other, "Model", "", out data);
			Assert.Equal(new byte[] { 8 }, data);
		}

		[Fact]
		public void AspectsAreAddedDeletedAndReadFresh()
		{
			Publish(m_family, "Bolt");
			// After a publish the family has only the FamilyStrings aspect.
			Assert.Equal(new[] { "FamilyStrings" }, ContentServiceMethods.GetObjectDataAspects(Ctx, "Lib", m_family, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE, ""));
			// The second answer comes from the cache and names the same aspects.
			Assert.Equal(new[] { "FamilyStrings" }, ContentServiceMethods.GetObjectDataAspects(Ctx, "Lib", m_family, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE, ""));

			Guid revision = Guid.NewGuid();
			// The revision passed in becomes the family's version.
			ContentServiceMethods.AddFamilyAspect(Ctx, "Lib", m_family, revision, "FamilyStrings", "de-de", "xml", TestEnvironment.Utf8("<FamilyStrings DisplayName=\"Bolzen\"/>"));
			Assert.Equal(revision, ContentServiceMethods.GetObjectVersion(Ctx, "Lib", m_family, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE));
			// The new de-de index is listed before en-us.
			Assert.Equal(new[] { "de-de", "en-us" }, ContentServiceMethods.GetObjectDataIndexes(Ctx, "Lib", m_family, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE, "", "FamilyStrings"));
			Assert.Contains("Bolzen", ContentServiceMethods.GetStringsByIndex(Ctx, "Lib", m_family, "FamilyStrings", "de-de"));

			// Passing Guid.Empty still gives the family a new revision, different from the one set
			// above.
			Family family = ContentServiceMethods.DeleteFamilyAspect(Ctx, "Lib", m_family, Guid.Empty, "FamilyStrings", "de-de");
			Assert.NotEqual(revision, family.RevisionId);
			Assert.Equal(new[] { "en-us" }, ContentServiceMethods.GetObjectDataIndexes(Ctx, "Lib", m_family, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE, "", "FamilyStrings"));
			// The removed language now reads as an empty string.
			Assert.Equal("", ContentServiceMethods.GetStringsByIndex(Ctx, "Lib", m_family, "FamilyStrings", "de-de"));
		}

		[Fact]
		public void ReadingCallsReturnTheFamilyData()
		{
			Publish(m_family, "Bolt");
			Guid second = Guid.NewGuid();
			Publish(second, "Nut");

			Package one = ContentServiceMethods.GetObjectData(Ctx, "Lib", m_family, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE, "", "FamilyStrings", "en-us");
			Assert.Equal(m_family.ToString(), one.@object[0].objectid);
			Assert.Contains("Bolt", Encoding.UTF8.GetString(one.@object[0].type[0].packet[0].data.Value));
			// Passing null returns every aspect, and each aspect becomes one packet.
			Package all = ContentServiceMethods.GetAllObjectData(Ctx, "Lib", m_family, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE, null);
			Assert.Equal(2, all.@object[0].type[0].packet.Length);

			string[] langs, xmls;
			// Gives the languages and their XML strings together; Bolt has only en-us.
			Assert.True(ContentServiceMethods.GetAllFamStringsInOneCall(Ctx, "Lib", m_family, out langs, out xmls));
			Assert.Equal(new[] { "en-us" }, langs);
			Assert.Contains("Bolt", xmls[0]);

			byte[][] datas;
			Assert.Equal(2, ContentServiceMethods.GetAllFamilyAspects(Ctx, "Lib", m_family, out datas).Length);
			byte[] data;
			Assert.Equal("xml", ContentServiceMethods.GetFamilyAspect(Ctx, "Lib", m_family, "FamilyStrings", "en-us", out data).Format);
			// Results follow the order of the monikers; the unknown Guid in the middle gets an
			// aspect with no name.
			FamilyAspect[] byMonikers = ContentServiceMethods.GetFamilyAspectsByMonikers(Ctx, "Lib", new[] { second, Guid.NewGuid(), m_family }, "FamilyStrings", out datas);
			Assert.Equal(3, byMonikers.Length);
			Assert.Contains("Nut", Encoding.UTF8.GetString(datas[0]));
			Assert.True(string.IsNullOrEmpty(byMonikers[1].AspectName));
			Assert.Contains("Bolt", Encoding.UTF8.GetString(datas[2]));
			Assert.Equal(m_family, ContentServiceMethods.GetFamilyByMoniker(Ctx, "Lib", m_family).FamilyId);

			// A change after the reads is seen by the next read, not the cached copy.
			Publish(m_family, "Anchor");
			Assert.Contains("Anchor", Strings(m_family));
			Assert.True(ContentServiceMethods.GetAllFamStringsInOneCall(Ctx, "Lib", m_family, out langs, out xmls));
			Assert.Contains("Anchor", xmls[0]);

			// A library that the cache cannot take in (its info is gone) is read from the provider.
			using (var conn = Desktop.KnowledgeLibraryProvider.OpenLibrary("Lib"))
				Desktop.KnowledgeLibraryProvider.Execute(conn, "DELETE FROM Info");
			// A new host name gives a context whose cache folder has never been used, so the
			// answers must come from the provider.
			SecurityContext uncached = new SecurityContext(SecurityContext.AccessOptionEnum.None, "uncached-" + Guid.NewGuid().ToString("N"));
			Assert.True(ContentServiceMethods.GetAllFamStringsInOneCall(uncached, "Lib", m_family, out langs, out xmls));
			Assert.Contains("Anchor", xmls[0]);
			Assert.Equal("FamilyStrings", ContentServiceMethods.GetFamilyAspectsByMonikers(uncached, "Lib", new[] { second }, "FamilyStrings", out datas)[0].AspectName);
			Assert.Contains("Nut", Encoding.UTF8.GetString(datas[0]));
		}

		[Fact]
		public void DirtyFamiliesAreCountedUntilCompleteUpdate()
		{
			Publish(m_family, "Bolt");
			Publish(Guid.NewGuid(), "Nut");
			// Both published families count as needing an update until CompleteUpdate is called.
			Assert.Equal(2, ContentServiceMethods.NeedsUpdate(Ctx, "Lib"));
			ContentServiceMethods.CompleteUpdate(Ctx, "Lib");
			Assert.Equal(0, ContentServiceMethods.NeedsUpdate(Ctx, "Lib"));

			Publish(m_family, "Screw");
			// Republishing marks only that family as dirty again.
			Assert.Equal(m_family, Assert.Single(ContentServiceMethods.GetAllDirtyFamilies(Ctx, "Lib")).FamilyId);
		}

		[Fact]
		public void DeleteObjectRemovesTheFamily()
		{
			Publish(m_family, "Bolt");
			Assert.Contains("Bolt", Strings(m_family));
			ContentServiceMethods.DeleteObject(Ctx, "Lib", m_family);
			// After deletion the version reads as Guid.Empty and the moniker lookup gives null.
			Assert.Equal(Guid.Empty, ContentServiceMethods.GetObjectVersion(Ctx, "Lib", m_family, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE));
			Assert.Null(ContentServiceMethods.GetFamilyByMoniker(Ctx, "Lib", m_family));
			Assert.Equal("", Strings(m_family));
			Assert.Empty(ContentServiceMethods.GetAllFamilies(Ctx, "Lib"));
		}

		[Fact]
		public void DerivedFamiliesAreCopiedAndLinked()
		{
			KnowledgeLibrary.KnowledgeLibrary source = m_env.CreateLibrary("Source");
			ContentServiceMethods.PublishPackage(Ctx, "Source", "en-us", TestEnvironment.FamilyPackage(m_family, "Bolt", "ISO", new Guid[0], ""));
			Guid srcRevision = ContentServiceMethods.GetObjectVersion(Ctx, "Source", m_family, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE);

			// AddDerivedFamily copies the family from the source library, found by its numeric Id,
			// and keeps the same family Guid.
			Family derived = ContentServiceMethods.AddDerivedFamily(Ctx, "Lib", source.Id, m_family);
			Assert.Equal(m_family, derived.FamilyId);
			Assert.Contains("Bolt", Strings(m_family));
			DerivedFamilyLink link = ContentServiceMethods.GetDerivedFamilyLink(Ctx, "Lib", m_family.ToString());
			Assert.Equal(source.LibraryGuid, link.SrcLibrary);
			// The link records the source revision at the time of the copy, and the link starts
			// active.
			Assert.Equal(srcRevision, link.SrcRevisionId);
			Assert.True(link.Active);

			Guid newRevision = Guid.NewGuid();
			// The family and the revision are passed as strings; the call returns true because the
			// link exists.
			Assert.True(ContentServiceMethods.UpdateDerivedFamilyLink(Ctx, "Lib", m_family.ToString(), source.Id, newRevision.ToString(), false));
			link = ContentServiceMethods.GetDerivedFamilyLink(Ctx, "Lib", m_family.ToString());
			Assert.Equal(newRevision, link.SrcRevisionId);
			Assert.False(link.Active);

			ContentServiceMethods.DeleteDerivedFamilyLink(Ctx, "Lib", m_family);
			// After deletion there is no link.
			Assert.Null(ContentServiceMethods.GetDerivedFamilyLink(Ctx, "Lib", m_family.ToString()));
			// Updating the link of an unknown family returns false.
			Assert.False(ContentServiceMethods.UpdateDerivedFamilyLink(Ctx, "Lib", Guid.NewGuid().ToString(), source.Id, newRevision.ToString(), true));
		}

		[Fact]
		public void UnknownLibraryWritesThrowAndReadsAnswerEmpty()
		{
			// For an unknown library, writes throw ArgumentException while reads answer with null,
			// Guid.Empty or an empty array.
			Assert.Throws<ArgumentException>(() => ContentServiceMethods.PublishPackage(Ctx, "Nope", "en-us", TestEnvironment.FamilyPackage(m_family, "Bolt", "ISO", new Guid[0], "")));
			Assert.Throws<ArgumentException>(() => ContentServiceMethods.CompleteUpdate(Ctx, "Nope"));
			Assert.Null(ContentServiceMethods.GetLibraryInfo(Ctx, "Nope"));
			Assert.Equal(Guid.Empty, ContentServiceMethods.GetLibraryId(Ctx, "Nope"));
			Assert.Equal(Guid.Empty, ContentServiceMethods.GetTableOfContentsVersion(Ctx, "Nope"));
			Assert.Empty(ContentServiceMethods.GetAllFamilies(Ctx, "Nope"));
			Assert.Null(ContentServiceMethods.GetFamilyByMoniker(Ctx, "Nope", m_family));
		}

		[Fact]
		public void UnknownFamilyMissingAspectAndEmptyPackage()
		{
			// Adding an aspect to a family Lib does not have throws.
			Assert.Throws<ArgumentException>(() => ContentServiceMethods.AddFamilyAspect(Ctx, "Lib", m_family, Guid.Empty, "Model", "", "xml", new byte[1]));
			// With true as the last argument, publishing a family Lib does not have yet throws.
			Assert.Throws<ArgumentException>(() => ContentServiceMethods.PublishPackage(Ctx, "Lib", "en-us", TestEnvironment.FamilyPackage(m_family, "Bolt", "ISO", new Guid[0], ""), true));
			Assert.Null(ContentServiceMethods.DeleteFamilyAspect(Ctx, "Lib", m_family, Guid.Empty, "Model", ""));

			Publish(m_family, "Bolt");
			Guid revision = ContentServiceMethods.GetFamilyByMoniker(Ctx, "Lib", m_family).RevisionId;
			// Deleting an aspect the family does not have returns the family with its revision
			// unchanged.
			Assert.Equal(revision, ContentServiceMethods.DeleteFamilyAspect(Ctx, "Lib", m_family, Guid.Empty, "Model", "").RevisionId);
			byte[] data;
			Assert.Null(ContentServiceMethods.GetFamilyAspect(Ctx, "Lib", m_family, "Model", "", out data));
			Assert.Null(data);

			Package empty = new Package();
			empty.@object = new PackageObject[0];
			// A package with no objects cannot be published.
			Assert.Throws<ArgumentException>(() => ContentServiceMethods.PublishPackage(Ctx, "Lib", "en-us", empty, false));
		}

		[Fact]
		public void TraceSwitchWritesInputAndOutputDumpsInRealFolders()
		{
			string tmp = Path.Combine(m_env.Folder, "tmp");
			Directory.CreateDirectory(tmp);
			// Runs the example program with the trace switch set, and TMP and XDG_DATA_HOME
			// pointed inside the test folder so the dumps land there.
			using (Process example = TestEnvironment.Start("example", "Example", "", "INVENTOR_TRACESERVER=1", "TMP=" + tmp, "XDG_DATA_HOME=" + Path.Combine(tmp, "data")))
			{
				Assert.Contains("Hex Bolt", example.StandardOutput.ReadToEnd());
				example.WaitForExit();
				Assert.Equal(0, example.ExitCode);
			}
			// The trace folder is named by year, month and day joined with underscores and without
			// zero padding.
			string day = Path.Combine(tmp, "TraceServer", DateTime.Now.Year + "_" + DateTime.Now.Month + "_" + DateTime.Now.Day);
			Assert.Contains("AddCategoryDomain", File.ReadAllText(Path.Combine(day, "Input1.xml")));
			Assert.Contains("AddCategoryDomain", File.ReadAllText(Path.Combine(day, "Output1.xml")));
			// Input dumps are numbered, and one of them holds the AddFamily call.
			Assert.Contains(Directory.GetFiles(day, "Input*.xml"), file => File.ReadAllText(file).Contains("\"AddFamily\""));
		}
	}
}
