/*
 * Tests the category calls of ContentServiceMethods against a library named Lib, which is created
 * for each test. AddTree builds the two-level tree that most tests start from. Several tests then
 * change the library's database directly through Desktop.KnowledgeLibraryProvider.Execute. An
 * unchanged answer afterwards shows that the cache served it, and a later update or publish shows
 * that fresh data is read. The tests also cover domains, icons, the table of contents in object
 * and XML form, the merged table, consolidation and the answers to unknown input.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using CCServerProxies.Content;
using CCServerProxies.Security;
using Xunit;

namespace CCServerProxies.Tests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so the Guids and the environment below are new
	/// for every test and are disposed after it.
	/// </summary>
	public class CategoryTests : IDisposable
	{
		/// <summary>
		/// The category domain used by every call except those in the domain test.
		/// </summary>
		private const string Domain = "uri://test/Parts";
		private TestEnvironment m_env = new TestEnvironment();
		private SecurityContext Ctx { get { return m_env.Context; } }
		private Guid m_root = Guid.NewGuid();
		private Guid m_sub = Guid.NewGuid();
		private Guid m_param = Guid.NewGuid();
		/// <summary>
		/// The icon bytes are compared byte for byte after the Base64 round trip and after the icon
		/// calls.
		/// </summary>
		private byte[] m_icon = { 0, 0, 1, 0, 7 };

		/// <summary>
		/// Every test starts with Lib already present.
		/// </summary>
		public CategoryTests()
		{
			m_env.CreateLibrary("Lib");
		}

		/// <summary>
		/// Runs after each test and removes that test's environment.
		/// </summary>
		public void Dispose()
		{
			m_env.Dispose();
		}

		/// <summary>
		/// A root category with an icon, an attribute, a parameter and one subcategory.
		/// </summary>
		private void AddTree()
		{
			// Root of the tree; most tests look it up again by m_root.
			Category root = TestEnvironment.NewCategory(m_root, "Fasteners");
			root.Icon = Convert.ToBase64String(m_icon);
			CategoryAttribute attribute = new CategoryAttribute();
			attribute.Name = "Color";
			attribute.Value = "Blue";
			root.Attributes = new[] { attribute };
			CategoryParameter param = new CategoryParameter();
			param.InternalName = m_param;
			param.DisplayName1 = "Diameter";
			// DisplayName holds the names by language, while DisplayName1 is what reads compare
			// against.
			param.DisplayName = TestEnvironment.Names("Diameter");
			param.UnitType = "length";
			// UnitType is later read back from the table of contents as the parameter's ValueType.
			param.isOptional = true;
			root.CategoryParameter = new[] { param };
			root.Subcategories = new[] { TestEnvironment.NewCategory(m_sub, "Bolts") };
			// Passing Guid.Empty as the parent makes the root a top-level category; the
			// subcategory is added with it in this single call.
			ContentServiceMethods.AddCategory(Ctx, "Lib", Domain, root, Guid.Empty);
		}

		/// <summary>
		/// Reads the category in en-us within Domain; each flag decides whether the parameters,
		/// subcategories or attributes are filled.
		/// </summary>
		private Category Get(Guid id, bool getParams, bool getSubcats, bool getAttributes)
		{
			return ContentServiceMethods.GetCategory(Ctx, "Lib", Domain, id.ToString(), "en-us", getParams, getSubcats, getAttributes);
		}

		[Fact]
		public void DomainsAreAddedHiddenOrVisible()
		{
			// The last argument marks the domain as hidden, so IsVisible comes back as its
			// inverse: false gives true and true gives false.
			long visible = ContentServiceMethods.AddCategoryDomain(Ctx, "Lib", "uri://test/Visible", false);
			long hidden = ContentServiceMethods.AddCategoryDomain(Ctx, "Lib", "uri://test/Hidden", true);
			Domain[] domains = ContentServiceMethods.GetCategoryDomains(Ctx, "Lib");
			// Domains are listed in the order they were added.
			Assert.Equal(new[] { visible, hidden }, Array.ConvertAll(domains, d => d.Id));
			Assert.Equal(new[] { true, false }, Array.ConvertAll(domains, d => d.IsVisible));
		}

		[Fact]
		public void CategoryIsAddedAndReadInParts()
		{
			AddTree();
			// With all flags false, the display name is still returned.
			Assert.Equal("Fasteners", Get(m_root, false, false, false).DisplayName1);
			Category full = Get(m_root, true, true, true);
			Assert.Equal("Fasteners", full.DisplayName1);
			Assert.Equal(m_icon, Convert.FromBase64String(full.Icon));
			Assert.Equal("Blue", Assert.Single(full.Attributes).Value);
			CategoryParameter param = Assert.Single(full.CategoryParameter);
			Assert.Equal("Diameter", param.DisplayName1);
			Assert.Equal("length", param.UnitType);
			Assert.Equal("Bolts", Assert.Single(full.Subcategories).DisplayName1);

			// Each flag fills only its own part; the parts not asked for come back as empty arrays
			// rather than null, because Assert.Empty rejects null.
			Assert.Empty(Get(m_root, false, true, false).CategoryParameter);
			Assert.Empty(Get(m_root, false, false, true).Subcategories);
			Assert.Empty(Get(m_root, true, false, false).Attributes);
			Assert.Single(Get(m_root, true, false, false).CategoryParameter);
		}

		[Fact]
		public void CategoriesUnderParentAreListedAtEveryDepth()
		{
			AddTree();
			Guid child = Guid.NewGuid();
			// Hex sits under Bolts, making the tree three levels deep.
			ContentServiceMethods.AddCategory(Ctx, "Lib", Domain, TestEnvironment.NewCategory(child, "Hex"), m_sub);
			Guid second = Guid.NewGuid();
			// AddCategories takes no parent, and Nuts becomes a second top-level category.
			ContentServiceMethods.AddCategories(Ctx, "Lib", Domain, new[] { TestEnvironment.NewCategory(second, "Nuts") });

			Category[] all = ContentServiceMethods.GetCategories(Ctx, "Lib", Domain, "en-us");
			// GetCategories gives a flat list in depth-first order, Fasteners, Bolts, Hex, then
			// Nuts, while all[0] still carries the nested tree.
			Assert.Equal(new[] { "Fasteners", "Bolts", "Hex", "Nuts" }, Array.ConvertAll(all, c => c.DisplayName1));
			Assert.Equal("Hex", Assert.Single(Assert.Single(all[0].Subcategories).Subcategories).DisplayName1);
			Assert.Equal("Bolts", Get(m_sub, false, false, false).DisplayName1);
			// The parent comes back as a Guid: Hex's parent is Bolts.
			Assert.Equal(m_sub, ContentServiceMethods.GetParentCategory(Ctx, "Lib", child));
		}

		[Fact]
		public void RepeatedReadsComeFromTheCacheAndChangesAreSeen()
		{
			AddTree();
			// The first full read fills the cache.
			Assert.Equal("Fasteners", Get(m_root, true, true, true).DisplayName1);
			using (var conn = Desktop.KnowledgeLibraryProvider.OpenLibrary("Lib"))
				Desktop.KnowledgeLibraryProvider.Execute(conn, "UPDATE Categories SET DisplayNames = NULL");
			// The old name still comes back, so this read was answered by the cache.
			Assert.Equal("Fasteners", Get(m_root, true, true, true).DisplayName1);

			// Passing null for the last two arguments leaves those parts as they were, as the kept
			// attribute shows below.
			ContentServiceMethods.UpdateCategory(Ctx, "Lib", Domain, m_root, TestEnvironment.Names("Connectors"), null, null);
			Category updated = Get(m_root, true, true, true);
			// The update reaches the next read even though the cache held the old name.
			Assert.Equal("Connectors", updated.DisplayName1);
			Assert.Equal("Blue", Assert.Single(updated.Attributes).Value);

			CategoryParameter length = new CategoryParameter();
			length.InternalName = Guid.NewGuid();
			length.DisplayName = TestEnvironment.Names("Length");
			ContentServiceMethods.AddCategoryParameter(Ctx, "Lib", Domain, m_root, length);
			// After the add there are two parameters, Diameter and Length, and the parameter read
			// sees both.
			Assert.Equal(2, Get(m_root, true, false, false).CategoryParameter.Length);
			// Parameters are deleted by InternalName, which leaves only Length.
			ContentServiceMethods.DeleteCategoryParameter(Ctx, "Lib", Domain, m_root, m_param);
			Assert.Equal("Length", Assert.Single(Get(m_root, true, false, false).CategoryParameter).DisplayName1);
		}

		[Fact]
		public void DeleteCategoryTakesItsSubcategories()
		{
			AddTree();
			Assert.NotNull(Get(m_sub, false, false, false));
			// The category id is passed as a string here.
			ContentServiceMethods.DeleteCategory(Ctx, "Lib", Domain, m_root.ToString());
			Assert.Null(Get(m_root, false, false, false));
			// Deleting the root also removes its subcategory.
			Assert.Null(Get(m_sub, false, false, false));
			Assert.Empty(ContentServiceMethods.GetCategories(Ctx, "Lib", Domain, "en-us"));
		}

		[Fact]
		public void IconsAreFoundAndDownloaded()
		{
			AddTree();
			// Results follow the order of the ids; Bolts has no icon and answers with Id -1, while
			// Fasteners answers with its icon bytes.
			CategoryIcon[] icons = ContentServiceMethods.FindCategoryIcons(Ctx, "Lib", new[] { m_sub, m_root });
			Assert.Equal(-1, icons[0].Id);
			Assert.Equal(m_root, icons[1].InternalName);
			Assert.Equal(m_icon, icons[1].Icon);
			// Reading Bolts does not give it an icon in the answer.
			Get(m_sub, false, false, false);
			Assert.Equal(-1, ContentServiceMethods.FindCategoryIcons(Ctx, "Lib", new[] { m_sub, m_root })[0].Id);

			string folder = Path.Combine(m_env.Folder, "icons");
			Directory.CreateDirectory(folder);
			// Writes one file per id, named after the id plus .ico, into the given folder.
			Assert.True(ContentServiceMethods.DownloadCategoryIcons(Ctx, "Lib", new[] { m_root.ToString(), m_sub.ToString() }, folder));
			Assert.Equal(m_icon, File.ReadAllBytes(Path.Combine(folder, m_root + ".ico")));
			// A category without an icon still gets a file, which is empty.
			Assert.Empty(File.ReadAllBytes(Path.Combine(folder, m_sub + ".ico")));
		}

		/// <summary>
		/// GetTOC2 returns the table as an XML string and gives back its revision and a read-only
		/// flag through out parameters.
		/// </summary>
		private XmlDocument Toc(out string revision, out bool readOnly)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(ContentServiceMethods.GetTOC2(Ctx, "Lib", "en-us", m_env.Folder, out revision, out readOnly));
			return doc;
		}

		[Fact]
		public void TableOfContentsHoldsLibraryFamiliesAndCategories()
		{
			AddTree();
			Guid family = Guid.NewGuid();
			// The family is published under Bolts, the subcategory.
			ContentServiceMethods.PublishPackage(Ctx, "Lib", "en-us", TestEnvironment.FamilyPackage(family, "Bolt", "ISO", new[] { m_sub }, ""));

			TableOfContents toc = ContentServiceMethods.GetTableOfContents2(Ctx, "Lib", "en-us");
			Assert.Equal("Lib", Assert.Single(toc.Libraries).DisplayName);
			Assert.Equal("Bolt", Assert.Single(toc.Families).DisplayName);
			TOCCategory root = Assert.Single(toc.Categories);
			// The root's only parameter reports the UnitType set in AddTree, length, as its
			// ValueType.
			Assert.Equal("length", Assert.Single(root.Parameters).ValueType);
			Assert.Equal(family, Assert.Single(Assert.Single(root.SubCategories).Families).InternalName);

			string revision;
			bool readOnly;
			XmlDocument doc = Toc(out revision, out readOnly);
			Assert.False(readOnly);
			// The revision string equals GetTableOfContentsVersion formatted as text.
			Assert.Equal(ContentServiceMethods.GetTableOfContentsVersion(Ctx, "Lib").ToString(), revision);
			XmlElement familyNode = (XmlElement)doc.SelectSingleNode("/TableOfContents/Families/Family");
			Assert.Equal("Bolt", familyNode.GetAttribute("DisplayName"));
			Assert.Equal("PART", familyNode.GetAttribute("DataType"));
			XmlElement sub = (XmlElement)doc.SelectSingleNode("//Category[@InternalName='" + m_sub + "']");
			Assert.Equal(family.ToString(), ((XmlElement)sub.SelectSingleNode("FamilyReference")).GetAttribute("InternalName"));
			// The parameter node is a child of the root's Category element and is found by its
			// InternalName.
			Assert.NotNull(doc.SelectSingleNode("//Category[@InternalName='" + m_root + "']/*[@InternalName='" + m_param + "']"));
			// The library element carries the library name in AttachName.
			Assert.Equal("Lib", ((XmlElement)doc.SelectSingleNode("//Library")).GetAttribute("AttachName"));
		}

		[Fact]
		public void SecondTocComesFromTheCacheUntilAPublish()
		{
			AddTree();
			string revision;
			bool readOnly;
			// The first table is built and cached, and its revision is kept for comparison.
			Toc(out revision, out readOnly);
			string first = revision;
			using (var conn = Desktop.KnowledgeLibraryProvider.OpenLibrary("Lib"))
				Desktop.KnowledgeLibraryProvider.Execute(conn, "DELETE FROM Parameters; DELETE FROM Categories");
			// A category is still listed and the revision is the same, so the cached table
			// answered.
			Assert.NotNull(Toc(out revision, out readOnly).SelectSingleNode("//Category"));
			Assert.Equal(first, revision);

			// A publish makes the next table a fresh one.
			ContentServiceMethods.PublishPackage(Ctx, "Lib", "en-us", TestEnvironment.FamilyPackage(Guid.NewGuid(), "Bolt", "ISO", new Guid[0], ""));
			XmlDocument fresh = Toc(out revision, out readOnly);
			// The fresh table shows the empty category tables and the new family.
			Assert.Null(fresh.SelectSingleNode("//Category"));
			Assert.NotNull(fresh.SelectSingleNode("//Family[@DisplayName='Bolt']"));
		}

		[Fact]
		public void MergedTableOfContentsAndConsolidation()
		{
			AddTree();
			// Looks up Lib's record for its numeric Id and its Guid.
			KnowledgeLibrary.KnowledgeLibrary lib = KnowledgeLibrary.KnowledgeLibraryServiceMethods.FindKnowledgeLibrariesByNames(Ctx, new[] { "Lib" })[0];
			KnowledgeLibrary.KnowledgeLibrary other = m_env.CreateLibrary("Other");
			Guid otherCat = Guid.NewGuid();
			// Other's only category sits in a hidden domain.
			ContentServiceMethods.AddCategoryDomain(Ctx, "Other", "uri://test/Hidden", true);
			ContentServiceMethods.AddCategory(Ctx, "Other", "uri://test/Hidden", TestEnvironment.NewCategory(otherCat, "Secret"), Guid.Empty);

			// The elements are set in place, so the array must hold the values themselves; an
			// array of references would hold null here.
			BriefLibraryInfo[] infos = new BriefLibraryInfo[2];
			infos[0].ID = lib.Id;
			infos[0].LibraryId = lib.LibraryGuid;
			infos[1].ID = other.Id;
			infos[1].LibraryId = other.LibraryGuid;
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(ContentServiceMethods.GetMergedTableOfContents(Ctx, "en-us", infos, m_env.Folder));
			Assert.Equal(2, doc.SelectNodes("//Library").Count);
			// The merged table lists both libraries and still includes the category from the
			// hidden domain.
			Assert.NotNull(doc.SelectSingleNode("//Category[@InternalName='" + otherCat + "']"));
			// An empty list of libraries gives an empty string.
			Assert.Equal("", ContentServiceMethods.GetMergedTableOfContents(Ctx, "en-us", new BriefLibraryInfo[0], m_env.Folder));

			TableOfContents toc = ContentServiceMethods.GetTableOfContents2(Ctx, "Other", "en-us");
			ArrayList ids = new ArrayList();
			// For Other's categories, ConsolidateCategoriesForSpecificLibrary adds no ids.
			ContentServiceMethods.ConsolidateCategoriesForSpecificLibrary(toc.Categories, ref ids);
			Assert.Empty(ids);
			TableOfContents mine = ContentServiceMethods.GetTableOfContents2(Ctx, "Lib", "en-us");
			ArrayList[] buckets = { new ArrayList(), new ArrayList() };
			// The buckets line up with the Guid list, so bucket 1 belongs to Lib, the second Guid.
			ContentServiceMethods.ConsolidateCategoriesForLibrary(new ArrayList { other.LibraryGuid, lib.LibraryGuid }, mine.Categories, ref buckets);
			// Lib's category ids arrive as strings in tree order, root first and then Bolts.
			Assert.Equal(new object[] { m_root.ToString(), m_sub.ToString() }, buckets[1].ToArray());
		}

		[Fact]
		public void ErrorPaths()
		{
			AddTree();
			// A domain the category is not in gives null.
			Assert.Null(ContentServiceMethods.GetCategory(Ctx, "Lib", "uri://test/Other", m_root.ToString(), "en-us", false, false, false));
			// A language the library has no names for also gives null.
			Assert.Null(ContentServiceMethods.GetCategory(Ctx, "Lib", Domain, m_root.ToString(), "xx-xx", false, false, false));
			// Updating a category that does not exist throws ArgumentException.
			Assert.Throws<ArgumentException>(() => ContentServiceMethods.UpdateCategory(Ctx, "Lib", Domain, Guid.NewGuid(), TestEnvironment.Names("X"), null, null));
			Guid revision = ContentServiceMethods.GetTableOfContentsVersion(Ctx, "Lib");
			// Deleting an unknown category changes nothing, so the table-of-contents version stays
			// the same.
			ContentServiceMethods.DeleteCategory(Ctx, "Lib", Domain, Guid.NewGuid().ToString());
			Assert.Equal(revision, ContentServiceMethods.GetTableOfContentsVersion(Ctx, "Lib"));
		}
	}
}
