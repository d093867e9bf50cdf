// The library's example: it creates a library, adds a domain and a category, publishes a family
// package with FamilyStrings and FamilyIndex aspects, and prints the table of contents, the
// family's strings and a search result.
// Usage: Example            (desktop libraries in a folder of its own; the answers are cached in
//                           the default cache folder)
//        Example host:port  (the content server at that address)
using System;
using System.IO;
using System.Text;
using CCServerProxies.Content;
using CCServerProxies.KnowledgeLibrary;
using CCServerProxies.Security;

namespace Example
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			// Each run gets a fresh temporary folder, so libraries and cached files from earlier
			// runs are never reused; the same folder is passed to GetTOC2 and removed at the end.
			string folder = Path.Combine(Path.GetTempPath(), "ccserverproxies-example-" + Guid.NewGuid().ToString("N"));
			// Set before any library call so the desktop provider keeps its libraries under the
			// temporary folder.
			CCServerProxies.Desktop.KnowledgeLibraryProvider.LibraryFolder = Path.Combine(folder, "Libraries");
			SecurityContext context = args.Length == 0
				? new SecurityContext(SecurityContext.AccessOptionEnum.None, "localhost")
				: new SecurityContext(SecurityContext.AccessOptionEnum.UseService, args[0]);
			// ToString("N") gives 32 hex digits without hyphens; the first eight make the library
			// name unique per run.
			string libName = "Fasteners-" + Guid.NewGuid().ToString("N").Substring(0, 8);

			KnowledgeLibraryServiceMethods.AddKnowledgeLibrary(context, libName, Guid.NewGuid(), KnowledgeLibraryServiceMethods.CurrentPartitionId);
			string domain = "uri://example/Fasteners";
			ContentServiceMethods.AddCategoryDomain(context, libName, domain, false);
			Guid boltsId = Guid.NewGuid();
			Category bolts = new Category();
			bolts.InternalName = boltsId;
			bolts.DisplayName1 = "Bolts";
			bolts.DisplayName = new Value[] { new Value() };
			bolts.DisplayName[0].lang = "en-us";
			bolts.DisplayName[0].Value1 = "Bolts";
			ContentServiceMethods.AddCategory(context, libName, domain, bolts, Guid.Empty);

			Guid family = Guid.NewGuid();
			Guid diameter = Guid.NewGuid();
			string strings = "<FamilyStrings DisplayName=\"Hex Bolt\" Description=\"A hexagon head bolt\"/>";
			// The Category element links the family to the Bolts category created above, which the
			// search at the end filters on. Both rows use the same diameter parameter, with values
			// 6 and 8.
			string index = "<FamilyIndex Manufacturer=\"Example Works\" StandardsOrg=\"ISO\"><Category InternalName=\"" + boltsId + "\"/>" +
				"<Row Id=\"1\"><Value Parameter=\"" + diameter + "\">6</Value></Row><Row Id=\"2\"><Value Parameter=\"" + diameter + "\">8</Value></Row></FamilyIndex>";
			// The three arrays are parallel: element i of each gives the aspect, index and XML of
			// one packet.
			ContentServiceMethods.PublishPackage(context, libName, "en-us", FamilyPackage(family, new[] { "FamilyStrings", "FamilyIndex" }, new[] { "en-us", "" }, new[] { strings, index }));

			string revision;
			bool readOnly;
			Console.WriteLine("Table of contents:");
			// The revision and read-only outputs are not used here.
			Console.WriteLine(ContentServiceMethods.GetTOC2(context, libName, "en-us", folder, out revision, out readOnly));
			Console.WriteLine("Family strings:");
			Console.WriteLine(ContentServiceMethods.GetStringsByIndex(context, libName, family, "FamilyStrings", "en-us"));
			ContentQuery query = new ContentQuery();
			query.Category = boltsId;
			query.Parameter = diameter;
			query.Operator = ">";
			// Of the two stored diameters, only 8 is greater than this 7.
			query.Value = "7";
			Console.WriteLine("Search for a diameter over 7:");
			Console.WriteLine(ContentServiceMethods.Search(context, libName, query, true).OuterXml);

			KnowledgeLibraryServiceMethods.DeleteLibraryByName(context, libName);
			// Pooled Sqlite connections can keep library files open, so the pools are cleared
			// before the folder is deleted.
			Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
			return 0;
		}

		/// <summary>
		/// A package of one family object whose packets hold the aspects given.
		/// </summary>
		private static Package FamilyPackage(Guid family, string[] aspects, string[] indexes, string[] datas)
		{
			PackageObjectType type = new PackageObjectType();
			type.name = "Family";
			// Builds one packet per aspect; indexes and datas must have at least as many elements
			// as aspects, or indexing them throws.
			type.packet = new PackagePacket[aspects.Length];
			for (int i = 0; i < aspects.Length; i++)
			{
				type.packet[i] = new PackagePacket();
				type.packet[i].aspect = aspects[i];
				type.packet[i].index = indexes[i];
				type.packet[i].data = new PackagePacketData();
				type.packet[i].data.format = "xml";
				// The XML text is stored as UTF-8 bytes and tagged with the xml format.
				type.packet[i].data.Value = Encoding.UTF8.GetBytes(datas[i]);
			}
			Package pack = new Package();
			pack.@object = new PackageObject[] { new PackageObject() };
			// The object id is the family Guid as text, the same Guid that Main passes to
			// GetStringsByIndex.
			pack.@object[0].objectid = family.ToString();
			pack.@object[0].type = new PackageObjectType[] { type };
			return pack;
		}
	}
}
