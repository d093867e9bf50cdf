using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CCServerProxies.Content;
using CCServerProxies.KnowledgeLibrary;
using CCServerProxies.Security;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CCServerProxies.Tests
{
	/// <summary>
	/// A library folder and a cache folder of the test's own, and a desktop context whose host
	/// name is new, so that no cache of an earlier test is reused.
	/// </summary>
	public class TestEnvironment : IDisposable
	{
		public const string Lang = "en-us";
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "ccsp-" + Guid.NewGuid().ToString("N"));
		public SecurityContext Context;

		public TestEnvironment()
		{
			Cache.Utils.CacheUtil.CacheRootFolder = Path.Combine(Folder, "cache") + Path.DirectorySeparatorChar;
			Desktop.KnowledgeLibraryProvider.LibraryFolder = Path.Combine(Folder, "libs");
			Context = new SecurityContext(SecurityContext.AccessOptionEnum.None, "desktop-" + Guid.NewGuid().ToString("N"));
		}

		public virtual void Dispose()
		{
			Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
			try { Directory.Delete(Folder, true); } catch (IOException) { }
		}

		public KnowledgeLibrary.KnowledgeLibrary CreateLibrary(string name)
		{
			return KnowledgeLibraryServiceMethods.AddKnowledgeLibrary(Context, name, Guid.NewGuid(), KnowledgeLibraryServiceMethods.CurrentPartitionId);
		}

		public static byte[] Utf8(string text)
		{
			return Encoding.UTF8.GetBytes(text);
		}

		/// <summary>
		/// A family package with FamilyStrings in en-us and a FamilyIndex naming its categories,
		/// properties and rows.
		/// </summary>
		public static Package FamilyPackage(Guid family, string displayName, string standardsOrg, Guid[] categories, string rows)
		{
			StringBuilder index = new StringBuilder("<FamilyIndex Manufacturer=\"Maker\" StandardsOrg=\"" + standardsOrg + "\">");
			foreach (Guid category in categories)
				index.Append("<Category InternalName=\"" + category + "\"/>");
			index.Append(rows + "</FamilyIndex>");
			Package pack = Conversion.GetNewPackage(family, Guid.Empty, Cache.Utils.CacheUtil.LIBRARY_URI, "Family");
			Conversion.AddFamilyAspectsToPackage(pack, new FamilyAspect[] { Aspect("FamilyStrings", Lang), Aspect("FamilyIndex", "") }, "",
				new byte[][] { Utf8("<FamilyStrings DisplayName=\"" + displayName + "\" Description=\"About " + displayName + "\"/>"), Utf8(index.ToString()) });
			return pack;
		}

		public static FamilyAspect Aspect(string name, string index)
		{
			FamilyAspect aspect = new FamilyAspect();
			aspect.AspectName = name;
			aspect.Index = index;
			aspect.Format = "xml";
			return aspect;
		}

		public static Value[] Names(string name)
		{
			Value value = new Value();
			value.lang = Lang;
			value.Value1 = name;
			return new Value[] { value };
		}

		public static Category NewCategory(Guid id, string name)
		{
			Category cat = new Category();
			cat.InternalName = id;
			cat.DisplayName1 = name;
			cat.DisplayName = Names(name);
			return cat;
		}
	}
}
