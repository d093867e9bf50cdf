/*
 * Checks the read-side queries of ContentServiceMethods over one library built in the constructor:
 * structure lookups, property values, category trees, parametric and full-text search, and cache
 * refresh. The fixture is a category tree Fasteners > Bolts > Hex with Nuts as a second root.
 * Fasteners carries a Diameter parameter, and Bolts carries a Length parameter whose base is
 * Diameter. An ISO bolt family sits in Hex with rows of 6 and 10, and a DIN nut family sits in
 * Nuts with a row of 8. Found reduces search results to "family:rowCount" strings, so one
 * assertion covers both which families matched and how many of their rows did.
 */
using System;
using System.Xml;
using CCServerProxies.Content;
using CCServerProxies.Security;
using Xunit;

namespace CCServerProxies.Tests
{
	public class QueryTests : IDisposable
	{
		/// <summary>
		/// The category domain under which the constructor adds its categories; GetCategory in
		/// PropertyValues must use the same one.
		/// </summary>
		private const string Domain = "uri://test/Parts";
		private TestEnvironment m_env = new TestEnvironment();
		private SecurityContext Ctx { get { return m_env.Context; } }
		// Fasteners > Bolts > Hex, and Nuts beside Fasteners.
		private Guid m_fasteners = Guid.NewGuid(), m_bolts = Guid.NewGuid(), m_hex = Guid.NewGuid(), m_nuts = Guid.NewGuid();
		/// <summary>
		/// Family ids: the ISO hex bolt and the DIN square nut.
		/// </summary>
		private Guid m_bolt = Guid.NewGuid(), m_nut = Guid.NewGuid();
		/// <summary>
		/// Ids for the two category parameters, for the Bolts display-name string, and for the
		/// maker key that serves both as a category attribute and as a family property.
		/// </summary>
		private Guid m_diameter = Guid.NewGuid(), m_length = Guid.NewGuid(), m_nameId = Guid.NewGuid(), m_maker = Guid.NewGuid();

		/// <summary>
		/// Runs before every test, so each test starts from the same library content.
		/// </summary>
		public QueryTests()
		{
			m_env.CreateLibrary("Lib");
			Category fasteners = TestEnvironment.NewCategory(m_fasteners, "Fasteners");
			// Diameter has no base parameter; Length on Bolts names Diameter as its base, which
			// GetCategoryParametersByParameter relies on.
			fasteners.CategoryParameter = new[] { Parameter(m_diameter, Guid.Empty, "Diameter") };
			Category bolts = TestEnvironment.NewCategory(m_bolts, "Bolts");
			// The display-name string id is fixed here so that PropertyValues can ask for the
			// Bolts name through it.
			bolts.DisplayNameId = m_nameId.ToString();
			CategoryAttribute attribute = new CategoryAttribute();
			// The attribute name is the maker GUID as text, so category and family property
			// lookups can share the key m_maker.
			attribute.Name = m_maker.ToString();
			attribute.Value = "Acme";
			bolts.Attributes = new[] { attribute };
			bolts.CategoryParameter = new[] { Parameter(m_length, m_diameter, "Length") };
			bolts.Subcategories = new[] { TestEnvironment.NewCategory(m_hex, "Hex") };
			fasteners.Subcategories = new[] { bolts };
			// Only the two roots are passed; Bolts and Hex arrive as nested Subcategories.
			ContentServiceMethods.AddCategories(Ctx, "Lib", Domain, new[] { fasteners, TestEnvironment.NewCategory(m_nuts, "Nuts") });

			// The bolt's index carries the maker property "Index maker" and two rows with Diameter
			// 6 (r1) and 10 (r2).
			string boltRows = "<Property InternalName=\"" + m_maker + "\" Value=\"Index maker\"/>" +
				"<Row Id=\"r1\"><Value Parameter=\"" + m_diameter + "\">6</Value></Row><Row Id=\"r2\"><Value Parameter=\"" + m_diameter + "\">10</Value></Row>";
			// The bolt is ISO and placed in Hex; the nut is DIN, placed in Nuts, with one row, n1,
			// of Diameter 8.
			ContentServiceMethods.PublishPackage(Ctx, "Lib", "en-us", TestEnvironment.FamilyPackage(m_bolt, "Hex bolt", "ISO", new[] { m_hex }, boltRows));
			ContentServiceMethods.PublishPackage(Ctx, "Lib", "en-us", TestEnvironment.FamilyPackage(m_nut, "Square nut", "DIN", new[] { m_nuts },
				"<Row Id=\"n1\"><Value Parameter=\"" + m_diameter + "\">8</Value></Row>"));
			// FamilyStrings in en-us overrides the FamilyIndex value of the same property.
			ContentServiceMethods.AddFamilyAspect(Ctx, "Lib", m_bolt, Guid.Empty, "FamilyStrings", "en-us", "xml",
				TestEnvironment.Utf8("<FamilyStrings DisplayName=\"Hex bolt\"><Property InternalName=\"" + m_maker + "\" Value=\"Strings maker\"/></FamilyStrings>"));
		}

		public void Dispose()
		{
			m_env.Dispose();
		}

		/// <summary>
		/// Builds a category parameter with an English display name and a random DisplayNameId,
		/// which tests must read back from the library rather than keep.
		/// </summary>
		private static CategoryParameter Parameter(Guid id, Guid baseParam, string name)
		{
			CategoryParameter param = new CategoryParameter();
			param.InternalName = id;
			param.BaseParamName = baseParam;
			param.DisplayName = TestEnvironment.Names(name);
			param.DisplayNameId = Guid.NewGuid().ToString();
			return param;
		}

		/// <summary>
		/// Wraps standards organisations in a DBFilter; queries given null instead apply no filter.
		/// </summary>
		private static DBFilter Filter(params string[] orgs)
		{
			DBFilter filter = new DBFilter();
			filter.StandardsOrgs = orgs;
			return filter;
		}

		[Fact]
		public void StructureQueries()
		{
			Assert.Equal(new[] { m_bolt, m_nut }, ContentServiceMethods.GetAllFamilies(Ctx, "Lib"));
			Assert.Equal(new[] { m_hex }, ContentServiceMethods.GetCategoriesByFamily(Ctx, "Lib", m_bolt));
			Assert.Equal(new[] { m_bolt }, ContentServiceMethods.GetFamiliesByCategory(Ctx, "Lib", m_hex, null));
			// The DIN filter drops the ISO bolt, so Hex yields nothing.
			Assert.Empty(ContentServiceMethods.GetFamiliesByCategory(Ctx, "Lib", m_hex, Filter("DIN")));
			Assert.Equal(m_bolts, ContentServiceMethods.GetParentCategory(Ctx, "Lib", m_hex));
			// A root has no parent and reports Guid.Empty.
			Assert.Equal(Guid.Empty, ContentServiceMethods.GetParentCategory(Ctx, "Lib", m_fasteners));
			Assert.Equal(new[] { m_fasteners, m_nuts }, ContentServiceMethods.GetCategoryRoots(Ctx, "Lib", null));
			// With DIN only Nuts remains as a root: Fasteners' subtree holds just the ISO bolt,
			// while Nuts holds the DIN nut.
			Assert.Equal(new[] { m_nuts }, ContentServiceMethods.GetCategoryRoots(Ctx, "Lib", Filter("DIN")));
			Assert.Equal(new[] { m_bolts }, ContentServiceMethods.GetCategoriesByParent(Ctx, "Lib", m_fasteners, false, null));
			// Recursive listing returns Bolts then Hex. Under ISO both hold the bolt; under DIN
			// neither holds a matching family.
			Assert.Equal(new[] { m_bolts, m_hex }, ContentServiceMethods.GetCategoriesByParent(Ctx, "Lib", m_fasteners, true, Filter("ISO")));
			Assert.Empty(ContentServiceMethods.GetCategoriesByParent(Ctx, "Lib", m_fasteners, true, Filter("DIN")));
			// Without inheritance Bolts shows only its own Length. Hex with inheritance gets
			// Length from Bolts and then Diameter from Fasteners, nearest ancestor first.
			Assert.Equal(new[] { m_length }, ContentServiceMethods.GetCategoryParametersByCategory(Ctx, "Lib", m_bolts, false));
			Assert.Equal(new[] { m_length, m_diameter }, ContentServiceMethods.GetCategoryParametersByCategory(Ctx, "Lib", m_hex, true));
			// A lookup by parameter returns the parameters whose base is Diameter, here Length.
			Assert.Equal(new[] { m_length }, ContentServiceMethods.GetCategoryParametersByParameter(Ctx, "Lib", m_diameter));
		}

		[Fact]
		public void CategoryTreeByFamily()
		{
			XmlDocument paths = new XmlDocument();
			// Tree type 0 returns, under the root element, the nested path from a root category
			// down to each category holding the family. For the bolt that is Fasteners/Bolts/Hex,
			// and Nuts is absent.
			paths.LoadXml(ContentServiceMethods.GetCategoryTreeByFamily(Ctx, "Lib", m_bolt, 0, "en-us"));
			XmlElement hex = (XmlElement)paths.SelectSingleNode("/*/Category[@InternalName='" + m_fasteners + "']/Category[@InternalName='" + m_bolts + "']/Category");
			Assert.Equal("Hex", hex.GetAttribute("DisplayName"));
			Assert.Null(paths.SelectSingleNode("//Category[@InternalName='" + m_nuts + "']"));

			XmlDocument holders = new XmlDocument();
			// Tree type 1 lists only the holding categories as direct children, so the bolt gives
			// a single Hex element.
			holders.LoadXml(ContentServiceMethods.GetCategoryTreeByFamily(Ctx, "Lib", m_bolt, 1, "en-us"));
			Assert.Equal(m_hex.ToString(), ((XmlElement)Assert.Single(holders.DocumentElement.ChildNodes.Cast())).GetAttribute("InternalName"));
		}

		[Fact]
		public void PropertyValues()
		{
			// Families and property ids pair up by index. In en-us the FamilyStrings value
			// "Strings maker" wins over the index value; the nut has no maker and gives null.
			Assert.Equal(new[] { "Strings maker", null }, ContentServiceMethods.GetFamilyPropertyValues(Ctx, "Lib", new[] { m_bolt, m_nut }, new[] { m_maker, m_maker }, "en-us"));
			// With no de-de strings the value falls back to the family index, "Index maker".
			Assert.Equal(new[] { "Index maker" }, ContentServiceMethods.GetFamilyPropertyValues(Ctx, "Lib", new[] { m_bolt }, new[] { m_maker }, "de-de"));
			// For categories, the display-name id yields the localized name "Bolts", the maker key
			// yields the attribute "Acme", and an unknown category yields null.
			Assert.Equal(new[] { "Bolts", "Acme", null }, ContentServiceMethods.GetCategoryPropertyValues(Ctx, "Lib", new[] { m_bolts, m_bolts, Guid.NewGuid() }, new[] { m_nameId, m_maker, m_maker }, "en-us"));
			// The Length parameter's DisplayNameId was generated at random, so it is read back
			// through GetCategory on Bolts.
			Guid lengthName = new Guid(ContentServiceMethods.GetCategory(Ctx, "Lib", Domain, m_bolts.ToString(), "en-us", true, false, false).CategoryParameter[0].DisplayNameId);
			// A known parameter resolves to its display name; an unknown one returns null in its
			// slot.
			Assert.Equal(new[] { "Length", null }, ContentServiceMethods.GetCategoryParameterPropertyValues(Ctx, "Lib", new[] { m_length, Guid.NewGuid() }, new[] { lengthName, lengthName }, "en-us"));

			// Triples of family, row id and parameter: r2 has Diameter 10, r9 does not exist and
			// gives a null value, and n1 has 8. Each result keeps its row id.
			CategoryParameterValue[] values = ContentServiceMethods.GetFamilyRowCatParams(Ctx, "Lib", new[] { m_bolt, m_bolt, m_nut }, new[] { "r2", "r9", "n1" }, new[] { m_diameter, m_diameter, m_diameter }, "en-us");
			Assert.Equal(new[] { "10", null, "8" }, Array.ConvertAll(values, v => v.Value));
			Assert.Equal("r2", values[0].RowId);
		}

		[Fact]
		public void UnequalArraysAreRefused()
		{
			// Input arrays of different lengths throw ArgumentException.
			Assert.Throws<ArgumentException>(() => ContentServiceMethods.GetFamilyPropertyValues(Ctx, "Lib", new[] { m_bolt }, new Guid[0], "en-us"));
			Assert.Throws<ArgumentException>(() => ContentServiceMethods.GetFamilyRowCatParams(Ctx, "Lib", new[] { m_bolt }, new[] { "r1" }, new Guid[0], "en-us"));
		}

		/// <summary>
		/// Reduces a result to "InternalName:childCount" for each Family element, in document
		/// order. For Search the children are the matching rows, so a bolt with rows 6 and 10
		/// searched with &gt; 7 gives "&lt;bolt&gt;:1".
		/// </summary>
		private string[] Found(XmlNode result)
		{
			XmlNodeList families = result.SelectNodes("Family");
			string[] found = new string[families.Count];
			for (int i = 0; i < found.Length; i++)
				found[i] = ((XmlElement)families[i]).GetAttribute("InternalName") + ":" + families[i].ChildNodes.Count;
			return found;
		}

		/// <summary>
		/// Every parametric search here tests Diameter in en-us; Guid.Empty as the category
		/// searches all families.
		/// </summary>
		private XmlNode Search(Guid category, string op, string value, bool recurse)
		{
			ContentQuery query = new ContentQuery();
			query.Category = category;
			query.Parameter = m_diameter;
			query.Operator = op;
			query.Value = value;
			query.Language = "en-us";
			return ContentServiceMethods.Search(Ctx, "Lib", query, recurse);
		}

		[Fact]
		public void SearchComparesRowValues()
		{
			// Search marks its result with SearchType 1, while full-text search uses 2.
			XmlNode result = Search(Guid.Empty, ">", "7", false);
			Assert.Equal("1", ((XmlElement)result).GetAttribute("SearchType"));
			Assert.Equal(new[] { m_bolt + ":1", m_nut + ":1" }, Found(result));
			// The matched bolt row is r2, the row holding 10.
			Assert.Equal("r2", ((XmlElement)result.SelectSingleNode("Family/Row")).GetAttribute("Id"));
			// 10 < 7 is false as numbers, true as text.
			Assert.Equal(new[] { m_bolt + ":1" }, Found(Search(Guid.Empty, "<", "7", false)));
			// 6.0 equals 6, so the comparison is numeric, not textual.
			Assert.Equal(new[] { m_bolt + ":1" }, Found(Search(Guid.Empty, "=", "6.0", false)));
			// <> 8 keeps both bolt rows, 6 and 10, and drops the nut's only row.
			Assert.Equal(new[] { m_bolt + ":2" }, Found(Search(Guid.Empty, "<>", "8", false)));
			// >= 8 matches r2 (10) and n1 (8).
			Assert.Equal(new[] { m_bolt + ":1", m_nut + ":1" }, Found(Search(Guid.Empty, ">=", "8", false)));
			Assert.Equal(new[] { m_bolt + ":1" }, Found(Search(Guid.Empty, "<=", "6", false)));
			// contains compares text: only "10" contains "1".
			Assert.Equal(new[] { m_bolt + ":1" }, Found(Search(Guid.Empty, "contains", "1", false)));
			// Without recursion only families placed directly in Fasteners count, and there are
			// none. With recursion the bolt in Hex matches with both rows above 0, and the nut
			// under Nuts stays out.
			Assert.Empty(Found(Search(m_fasteners, ">", "0", false)));
			Assert.Equal(new[] { m_bolt + ":2" }, Found(Search(m_fasteners, ">", "0", true)));
			// An unknown operator throws ArgumentException.
			Assert.Throws<ArgumentException>(() => Search(Guid.Empty, "~", "1", false));
		}

		[Fact]
		public void SearchFullTextLooksInTheLanguagesStrings()
		{
			ContentQuery query = new ContentQuery();
			// The upper-case text still matches "Square nut", so matching ignores case.
			query.Text = "SQUARE";
			query.Language = "en-us";
			XmlElement result = (XmlElement)ContentServiceMethods.SearchFullText(Ctx, "Lib", query);
			Assert.Equal("2", result.GetAttribute("SearchType"));
			// Full-text hits carry no Row children, hence ":0".
			Assert.Equal(new[] { m_nut + ":0" }, Found(result));
			// Neither family has de-de strings, so nothing matches.
			query.Language = "de-de";
			Assert.Empty(Found(ContentServiceMethods.SearchFullText(Ctx, "Lib", query)));
		}

		[Fact]
		public void TreeTypeMustBeZeroOrOne()
		{
			Assert.Throws<ArgumentException>(() => ContentServiceMethods.GetCategoryTreeByFamily(Ctx, "Lib", m_bolt, 2, "en-us"));
		}

		[Fact]
		public void CacheControl()
		{
			// Loads the library info before the database is changed directly.
			Assert.NotNull(ContentServiceMethods.GetLibraryInfo(Ctx, "Lib"));
			ContentServiceMethods.InvalidateCache(Ctx);

			// Changed behind the cache: the library gets a new revision and a new name.
			using (var conn = Desktop.KnowledgeLibraryProvider.OpenLibrary("Lib"))
				Desktop.KnowledgeLibraryProvider.Execute(conn, "UPDATE Info SET DisplayName = 'Behind', RevisionId = $0", Guid.NewGuid().ToString());
			// The direct SQL change is not yet visible: GetLibraryInfo still reports the old
			// display name, even after InvalidateCache.
			Assert.Equal("Lib", ContentServiceMethods.GetLibraryInfo(Ctx, "Lib").DisplayName);
			// TryToUpdateRemoteLibs refreshes the named library, and only after it is the new
			// DisplayName reported.
			ContentServiceMethods.TryToUpdateRemoteLibs(Ctx, IntPtr.Zero, new[] { "Lib" });
			Assert.Equal("Behind", ContentServiceMethods.GetLibraryInfo(Ctx, "Lib").DisplayName);
		}
	}

	/// <summary>
	/// Gives XmlNodeList an IEnumerable&lt;XmlNode&gt; view, which Assert.Single needs. The file
	/// does not import System.Linq, so a call to Cast() with no type argument binds here.
	/// </summary>
	internal static class XmlNodeListExtensions
	{
		public static System.Collections.Generic.IEnumerable<XmlNode> Cast(this XmlNodeList nodes)
		{
			foreach (XmlNode node in nodes)
				yield return node;
		}
	}
}
