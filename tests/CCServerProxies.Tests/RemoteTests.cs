/*
 * Runs the same service calls as the local tests, but through a UseService SecurityContext aimed
 * at a ContentServer process launched by ContentServerProcess on a free loopback port. xUnit
 * builds that fixture once for the RemoteTests class and shares it, so each test instance
 * registers a library with a unique GUID-based name in its constructor and works only on that
 * library. The tests cover library management, family publishing and aspects, derived-family
 * links, categories and tables of contents, queries and search, and how server-side exceptions
 * surface on the client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using CCServerProxies.Cache.Utils;
using CCServerProxies.Content;
using CCServerProxies.KnowledgeLibrary;
using CCServerProxies.Security;
using Xunit;

namespace CCServerProxies.Tests
{
	/// <summary>
	/// The server stand-in, started as its own process on a free port over a library folder of
	/// its own.
	/// </summary>
	public class ContentServerProcess : IDisposable
	{
		/// <summary>
		/// A unique temporary folder that the server process uses as its library store; it is
		/// deleted in Dispose.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "ccsp-server-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// The loopback host:port that client contexts connect to.
		/// </summary>
		public readonly string Host;
		private Process m_server;

		public ContentServerProcess()
		{
			// Binding port 0 lets the OS pick a free port; the listener is stopped at once so the
			// server process can bind that port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Host = "127.0.0.1:" + port;
			// The port and the quoted folder path are passed as the process arguments.
			m_server = TestEnvironment.Start("stubs/ContentServer", "ContentServer", port + " \"" + Folder + "\"");
			// Reading the first output line blocks until the server reports that it is listening,
			// so no test connects too early.
			Assert.StartsWith("Listening", m_server.StandardOutput.ReadLine());
		}

		public void Dispose()
		{
			// The process is killed and awaited before its folder is removed. An IOException
			// during removal is swallowed, so disposal does not fail.
			m_server.Kill();
			m_server.WaitForExit();
			try { Directory.Delete(Folder, true); } catch (IOException) { }
		}
	}

	/// <summary>
	/// Through IClassFixture, all tests of this class share one ContentServerProcess, so each test
	/// keeps to its own uniquely named library.
	/// </summary>
	public class RemoteTests : IClassFixture<ContentServerProcess>, IDisposable
	{
		private const string Domain = "uri://test/Parts";
		/// <summary>
		/// Used only for its local Folder, which GetTOC2 and GetMergedTableOfContents receive.
		/// </summary>
		private TestEnvironment m_env = new TestEnvironment();
		private SecurityContext m_ctx;
		/// <summary>
		/// A GUID in the name keeps the libraries of different tests apart on the shared server.
		/// </summary>
		private string m_lib = "Remote-" + Guid.NewGuid().ToString("N");

		public RemoteTests(ContentServerProcess server)
		{
			// UseService sends every call to the server at server.Host instead of the local store.
			m_ctx = new SecurityContext(SecurityContext.AccessOptionEnum.UseService, server.Host);
			// Each test starts with its library registered in the current partition.
			KnowledgeLibraryServiceMethods.AddKnowledgeLibrary(m_ctx, m_lib, Guid.NewGuid(), KnowledgeLibraryServiceMethods.CurrentPartitionId);
		}

		public void Dispose()
		{
			// Only the local environment is disposed; libraries registered on the server stay
			// until the fixture removes its folder.
			m_env.Dispose();
		}

		[Fact]
		public void LibrariesAreManagedOnTheServer()
		{
			// Name lookups go to the server but keep the positional result, with "Nope" taking
			// slot 1.
			KnowledgeLibrary.KnowledgeLibrary lib = KnowledgeLibraryServiceMethods.FindKnowledgeLibrariesByNames(m_ctx, new[] { m_lib, "Nope" })[0];
			Assert.Equal(m_lib, lib.Name);
			// An unknown id gives the -1 placeholder, as the local store does.
			Assert.Equal(-1, KnowledgeLibraryServiceMethods.FindKnowledgeLibrariesByIds(m_ctx, new[] { lib.Id, 999L })[1].Id);
			Assert.Equal(m_lib, CCServerProxies.Cache.CacheManager.GetLibNameByGuid(m_ctx, lib.LibraryGuid));
			Assert.Contains(KnowledgeLibraryServiceMethods.GetAllLibraryPartitions(m_ctx), p => p.IsActive);
			KnowledgeLibraryServiceMethods.AnalyzeDatabase(m_ctx, m_lib);
			KnowledgeLibraryServiceMethods.VacuumDatabase(m_ctx, m_lib);
			KnowledgeLibraryServiceMethods.MigrateKnowledgeLibrary(m_ctx, m_lib);
			// Through the service, SetInternalOption reports false even for user_version, which
			// the local store accepts.
			Assert.False(KnowledgeLibraryServiceMethods.SetInternalOption(m_ctx, "user_version", "1"));
			LibraryInfo info = ContentServiceMethods.GetLibraryInfo(m_ctx, m_lib);
			// GetLibraryId agrees with the LibraryId in the info record.
			Assert.Equal(info.LibraryId, ContentServiceMethods.GetLibraryId(m_ctx, m_lib));
			info.DisplayName = "Shown";
			// UpdateLibraryInfo returns the stored record, which now carries the new display name.
			Assert.Equal("Shown", ContentServiceMethods.UpdateLibraryInfo(m_ctx, m_lib, info).DisplayName);
			Assert.Contains(KnowledgeLibraryServiceMethods.FindKnowledgeLibrariesByPartitionId(m_ctx, KnowledgeLibraryServiceMethods.CurrentPartitionId), l => l.Name == m_lib);
			Assert.Contains(KnowledgeLibraryServiceMethods.GetAllKnowledgeLibraries(m_ctx), l => l.Name == m_lib);
			// A second library is added and then deleted by name, covering that path without
			// disturbing m_lib.
			string second = m_lib + "-second";
			KnowledgeLibraryServiceMethods.AddKnowledgeLibrary(m_ctx, second, Guid.NewGuid(), KnowledgeLibraryServiceMethods.CurrentPartitionId);
			KnowledgeLibraryServiceMethods.DeleteLibraryByName(m_ctx, second);
			Assert.Equal(-1, KnowledgeLibraryServiceMethods.FindKnowledgeLibrariesByNames(m_ctx, new[] { second })[0].Id);

			// Deleting by id removes m_lib; after that the name lookup yields -1 and
			// GetLibraryInfo returns null.
			KnowledgeLibraryServiceMethods.DeleteLibraryById(m_ctx, lib.Id);
			Assert.Equal(-1, KnowledgeLibraryServiceMethods.FindKnowledgeLibrariesByNames(m_ctx, new[] { m_lib })[0].Id);
			Assert.Null(ContentServiceMethods.GetLibraryInfo(m_ctx, m_lib));
		}

		[Fact]
		public void FamiliesArePublishedAndRead()
		{
			Guid family = Guid.NewGuid();
			// Publishing a second package with the same family id replaces the first, so the
			// strings now hold "Screw".
			ContentServiceMethods.PublishPackage(m_ctx, m_lib, "en-us", TestEnvironment.FamilyPackage(family, "Bolt", "ISO", new Guid[0], ""));
			ContentServiceMethods.PublishPackage(m_ctx, m_lib, "en-us", TestEnvironment.FamilyPackage(family, "Screw", "ISO", new Guid[0], ""));
			Assert.Contains("Screw", ContentServiceMethods.GetStringsByIndex(m_ctx, m_lib, family, "FamilyStrings", "en-us"));
			byte[] data;
			// The FamilyIndex aspect, read with an empty index, comes back in xml format and names
			// the ISO standard.
			Assert.Equal("xml", ContentServiceMethods.GetFamilyAspect(m_ctx, m_lib, family, "FamilyIndex", "", out data).Format);
			Assert.Contains("ISO", System.Text.Encoding.UTF8.GetString(data));
			string[] langs, xmls;
			// Only en-us strings exist, so exactly one language comes back.
			Assert.True(ContentServiceMethods.GetAllFamStringsInOneCall(m_ctx, m_lib, family, out langs, out xmls));
			Assert.Equal(new[] { "en-us" }, langs);
			// After publishing, NeedsUpdate reports 1; CompleteUpdate clears it, leaving no dirty
			// families.
			Assert.Equal(1, ContentServiceMethods.NeedsUpdate(m_ctx, m_lib));
			ContentServiceMethods.CompleteUpdate(m_ctx, m_lib);
			Assert.Empty(ContentServiceMethods.GetAllDirtyFamilies(m_ctx, m_lib));

			string source = m_lib + "-source";
			// A second library supplies the family that m_lib links to as a derived family, with
			// the source given by its numeric id.
			KnowledgeLibrary.KnowledgeLibrary src = KnowledgeLibraryServiceMethods.AddKnowledgeLibrary(m_ctx, source, Guid.NewGuid(), KnowledgeLibraryServiceMethods.CurrentPartitionId);
			Guid other = Guid.NewGuid();
			ContentServiceMethods.PublishPackage(m_ctx, source, "en-us", TestEnvironment.FamilyPackage(other, "Nut", "DIN", new Guid[0], ""));
			Assert.Equal(other, ContentServiceMethods.AddDerivedFamily(m_ctx, m_lib, src.Id, other).FamilyId);
			// The stored link names the source library by its GUID, not by its id.
			Assert.Equal(src.LibraryGuid, ContentServiceMethods.GetDerivedFamilyLink(m_ctx, m_lib, other.ToString()).SrcLibrary);
			// Updating the link with false as the last argument leaves it inactive, as the next
			// read shows.
			Assert.True(ContentServiceMethods.UpdateDerivedFamilyLink(m_ctx, m_lib, other.ToString(), src.Id, Guid.NewGuid().ToString(), false));
			Assert.False(ContentServiceMethods.GetDerivedFamilyLink(m_ctx, m_lib, other.ToString()).Active);
			ContentServiceMethods.DeleteDerivedFamilyLink(m_ctx, m_lib, other);
			Assert.Null(ContentServiceMethods.GetDerivedFamilyLink(m_ctx, m_lib, other.ToString()));
			// Aspect descriptors and their data arrays are paired by index: one Model aspect
			// holding a single byte.
			ContentServiceMethods.AddFamilyFromLibrary(m_ctx, m_lib, "en-us", Guid.NewGuid(), src.LibraryGuid, other, Guid.NewGuid(), true,
				new[] { TestEnvironment.Aspect("Model", "") }, new[] { new byte[] { 5 } });

			// Adding de-de strings gives FamilyStrings two indexes, listed de-de before en-us.
			ContentServiceMethods.AddFamilyAspect(m_ctx, m_lib, family, Guid.Empty, "FamilyStrings", "de-de", "xml", TestEnvironment.Utf8("<FamilyStrings DisplayName=\"Schraube\"/>"));
			Assert.Equal(new[] { "de-de", "en-us" }, ContentServiceMethods.GetObjectDataIndexes(m_ctx, m_lib, family, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE, "", "FamilyStrings"));
			Assert.Equal(new[] { "FamilyStrings" }, ContentServiceMethods.GetObjectDataAspects(m_ctx, m_lib, family, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE, ""));
			// Removing the de-de strings returns a non-null result and leaves the family with two
			// aspects.
			Assert.NotNull(ContentServiceMethods.DeleteFamilyAspect(m_ctx, m_lib, family, Guid.Empty, "FamilyStrings", "de-de"));
			byte[][] datas;
			Assert.Equal(2, ContentServiceMethods.GetAllFamilyAspects(m_ctx, m_lib, family, out datas).Length);
			// Moniker lookups answer by position: the unknown GUID gets an aspect with a null
			// name, and the data array is aligned, so slot 1 holds the family's strings.
			Assert.Null(ContentServiceMethods.GetFamilyAspectsByMonikers(m_ctx, m_lib, new[] { Guid.NewGuid(), family }, "FamilyStrings", out datas)[0].AspectName);
			Assert.Contains("Screw", System.Text.Encoding.UTF8.GetString(datas[1]));

			// Once the object is deleted, its version reads as Guid.Empty.
			ContentServiceMethods.DeleteObject(m_ctx, m_lib, family);
			Assert.Equal(Guid.Empty, ContentServiceMethods.GetObjectVersion(m_ctx, m_lib, family, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE));
		}

		[Fact]
		public void CategoriesAndTablesOfContents()
		{
			Guid cat = Guid.NewGuid();
			// The domain is created before any category is added to it; Guid.Empty as the parent
			// makes Bolts a root.
			ContentServiceMethods.AddCategoryDomain(m_ctx, m_lib, Domain, false);
			Category category = TestEnvironment.NewCategory(cat, "Bolts");
			// The icon is sent as Base64 text, and FindCategoryIcons returns the decoded bytes.
			category.Icon = Convert.ToBase64String(new byte[] { 1, 2 });
			ContentServiceMethods.AddCategory(m_ctx, m_lib, Domain, category, Guid.Empty);
			Guid family = Guid.NewGuid();
			ContentServiceMethods.PublishPackage(m_ctx, m_lib, "en-us", TestEnvironment.FamilyPackage(family, "Bolt", "ISO", new[] { cat }, ""));

			Assert.Equal("Bolts", ContentServiceMethods.GetCategory(m_ctx, m_lib, Domain, cat.ToString(), "en-us", true, true, true).DisplayName1);
			Assert.Equal(Domain, Assert.Single(ContentServiceMethods.GetCategoryDomains(m_ctx, m_lib)).Name);
			Assert.Equal(new byte[] { 1, 2 }, ContentServiceMethods.FindCategoryIcons(m_ctx, m_lib, new[] { cat })[0].Icon);
			string revision;
			bool readOnly;
			XmlDocument toc = new XmlDocument();
			// GetTOC2 receives the local folder and returns the table of contents as XML, which
			// must reference the family under its category.
			toc.LoadXml(ContentServiceMethods.GetTOC2(m_ctx, m_lib, "en-us", m_env.Folder, out revision, out readOnly));
			Assert.NotNull(toc.SelectSingleNode("//Category[@InternalName='" + cat + "']/FamilyReference[@InternalName='" + family + "']"));
			KnowledgeLibrary.KnowledgeLibrary lib = KnowledgeLibraryServiceMethods.FindKnowledgeLibrariesByNames(m_ctx, new[] { m_lib })[0];
			// The array element is written in place, so BriefLibraryInfo is a value type; the
			// merged table needs both the library's id and its GUID.
			BriefLibraryInfo[] infos = new BriefLibraryInfo[1];
			infos[0].ID = lib.Id;
			infos[0].LibraryId = lib.LibraryGuid;
			Assert.Contains(family.ToString(), ContentServiceMethods.GetMergedTableOfContents(m_ctx, "en-us", infos, m_env.Folder));

			Guid sub = Guid.NewGuid();
			// Nuts is added without a parent, so it appears among the roots that GetCategories
			// returns.
			ContentServiceMethods.AddCategories(m_ctx, m_lib, Domain, new[] { TestEnvironment.NewCategory(sub, "Nuts") });
			CategoryAttribute attribute = new CategoryAttribute();
			attribute.Name = "Color";
			attribute.Value = "Red";
			// UpdateCategory sets the new names and the attributes, with null for the argument
			// between them.
			ContentServiceMethods.UpdateCategory(m_ctx, m_lib, Domain, sub, TestEnvironment.Names("Square nuts"), null, new[] { attribute });
			CategoryParameter param = new CategoryParameter();
			param.InternalName = Guid.NewGuid();
			param.DisplayName = TestEnvironment.Names("Width");
			ContentServiceMethods.AddCategoryParameter(m_ctx, m_lib, Domain, sub, param);
			// GetCategories returns the domain's roots in en-us; Nuts must carry the new name, the
			// attribute and the added parameter.
			Category[] roots = ContentServiceMethods.GetCategories(m_ctx, m_lib, Domain, "en-us");
			Category nuts = Array.Find(roots, c => c.InternalName == sub);
			Assert.Equal("Square nuts", nuts.DisplayName1);
			Assert.Equal("Red", Assert.Single(nuts.Attributes).Value);
			Assert.Equal("Width", Assert.Single(nuts.CategoryParameter).DisplayName1);
			// The parameter is removed before the category; afterwards GetCategory returns null
			// for the category.
			ContentServiceMethods.DeleteCategoryParameter(m_ctx, m_lib, Domain, sub, param.InternalName);
			ContentServiceMethods.DeleteCategory(m_ctx, m_lib, Domain, sub.ToString());
			Assert.Null(ContentServiceMethods.GetCategory(m_ctx, m_lib, Domain, sub.ToString(), "en-us", false, false, false));
		}

		[Fact]
		public void QueriesAndSearch()
		{
			// The row column uses a parameter that no category defines, so the property lookups
			// keyed on it return null.
			Guid cat = Guid.NewGuid(), param = Guid.NewGuid(), family = Guid.NewGuid();
			ContentServiceMethods.AddCategory(m_ctx, m_lib, Domain, TestEnvironment.NewCategory(cat, "Bolts"), Guid.Empty);
			ContentServiceMethods.PublishPackage(m_ctx, m_lib, "en-us", TestEnvironment.FamilyPackage(family, "Bolt", "ISO", new[] { cat },
				"<Row Id=\"r1\"><Value Parameter=\"" + param + "\">6</Value></Row>"));

			Assert.Equal(new[] { family }, ContentServiceMethods.GetFamiliesByCategory(m_ctx, m_lib, cat, null));
			DBFilter filter = new DBFilter();
			filter.StandardsOrgs = new[] { "DIN" };
			// The only family is ISO, so a DIN filter leaves no roots.
			Assert.Empty(ContentServiceMethods.GetCategoryRoots(m_ctx, m_lib, filter));
			Assert.Equal(new[] { cat }, ContentServiceMethods.GetCategoriesByFamily(m_ctx, m_lib, family));
			Assert.Equal(Guid.Empty, ContentServiceMethods.GetParentCategory(m_ctx, m_lib, cat));
			Assert.Empty(ContentServiceMethods.GetCategoriesByParent(m_ctx, m_lib, cat, true, null));
			Assert.Empty(ContentServiceMethods.GetCategoryParametersByCategory(m_ctx, m_lib, cat, true));
			Assert.Empty(ContentServiceMethods.GetCategoryParametersByParameter(m_ctx, m_lib, param));
			Assert.Equal(new string[] { null }, ContentServiceMethods.GetFamilyPropertyValues(m_ctx, m_lib, new[] { family }, new[] { param }, "en-us"));
			Assert.Equal(new string[] { null }, ContentServiceMethods.GetCategoryPropertyValues(m_ctx, m_lib, new[] { cat }, new[] { param }, "en-us"));
			Assert.Equal(new string[] { null }, ContentServiceMethods.GetCategoryParameterPropertyValues(m_ctx, m_lib, new[] { param }, new[] { param }, "en-us"));
			Assert.Contains(cat.ToString(), ContentServiceMethods.GetCategoryTreeByFamily(m_ctx, m_lib, family, 0, "en-us"));
			ContentQuery text = new ContentQuery();
			text.Text = "bolt";
			text.Language = "en-us";
			// The full-text query "bolt" matches the family's display name "Bolt".
			Assert.NotNull(ContentServiceMethods.SearchFullText(m_ctx, m_lib, text).SelectSingleNode("Family[@InternalName='" + family + "']"));
			Assert.Equal("6", ContentServiceMethods.GetFamilyRowCatParams(m_ctx, m_lib, new[] { family }, new[] { "r1" }, new[] { param }, "en-us")[0].Value);
			ContentQuery query = new ContentQuery();
			query.Parameter = param;
			query.Operator = "=";
			query.Value = "6";
			// Search with no category set and recursion on finds the family by its row value 6.
			XmlNode result = ContentServiceMethods.Search(m_ctx, m_lib, query, true);
			Assert.Equal(family.ToString(), ((XmlElement)result.SelectSingleNode("Family")).GetAttribute("InternalName"));
			// These two refresh calls only have to complete through the service.
			ContentServiceMethods.InvalidateCache(m_ctx);
			ContentServiceMethods.TryToUpdateRemoteLibs(m_ctx, IntPtr.Zero, new[] { m_lib });
		}

		[Fact]
		public void ServerErrorReachesTheCaller()
		{
			// Adding a taken name fails on the server. The client raises an exception whose
			// message contains the server's exception type name, so ThrowsAny is used instead of a
			// specific type.
			Exception error = Assert.ThrowsAny<Exception>(() => KnowledgeLibraryServiceMethods.AddKnowledgeLibrary(m_ctx, m_lib, Guid.NewGuid(), "AI2027"));
			Assert.Contains("ArgumentException", error.Message);
			// The server refuses an invalid tree type, and its message, which mentions the tree
			// type, reaches the caller.
			error = Assert.ThrowsAny<Exception>(() => ContentServiceMethods.GetCategoryTreeByFamily(m_ctx, m_lib, Guid.NewGuid(), 5, "en-us"));
			Assert.Contains("tree type", error.Message);
		}
	}
}
