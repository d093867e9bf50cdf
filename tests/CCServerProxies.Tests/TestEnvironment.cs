/*
 * Gives each test its own temporary folder by pointing the static cache root and knowledge library
 * folder into it, plus a security context with a fresh host name. Dispose then releases SQLite
 * pools and deletes that folder. Because the constructor writes static settings, tests running at
 * once would overwrite each other's folders, which is why parallel test execution is turned off.
 * The static helpers build family packages, aspects and categories, and launch another built
 * program of the solution.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
		/// <summary>
		/// The GUID in "N" format is 32 hex digits with no hyphens, so each instance gets a
		/// distinct folder.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "ccsp-" + Guid.NewGuid().ToString("N"));
		public SecurityContext Context;

		public TestEnvironment()
		{
			// The cache root is stored with a trailing separator.
			Cache.Utils.CacheUtil.CacheRootFolder = Path.Combine(Folder, "cache") + Path.DirectorySeparatorChar;
			Desktop.KnowledgeLibraryProvider.LibraryFolder = Path.Combine(Folder, "libs");
			Context = new SecurityContext(SecurityContext.AccessOptionEnum.None, "desktop-" + Guid.NewGuid().ToString("N"));
		}

		public virtual void Dispose()
		{
			// Pooled connections can keep database files under the folder open, so the pools are
			// cleared before the delete.
			Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
			// Only IOException is swallowed, so leftover files don't fail the test; other
			// exceptions still propagate.
			try { Directory.Delete(Folder, true); } catch (IOException) { }
		}

		public KnowledgeLibrary.KnowledgeLibrary CreateLibrary(string name)
		{
			return KnowledgeLibraryServiceMethods.AddKnowledgeLibrary(Context, name, Guid.NewGuid(), KnowledgeLibraryServiceMethods.CurrentPartitionId);
		}

		/// <summary>
		/// Starts a program of this solution (built beside the tests) with "NAME=value" settings
		/// added to its environment; its output is redirected.
		/// </summary>
		public static Process Start(string projectFolder, string assemblyName, string arguments, params string[] environment)
		{
			DirectoryInfo output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
			DirectoryInfo root = output;
			// Walks up from the test output folder to the one holding the solution file; if none
			// exists, root becomes null and this throws.
			while (!File.Exists(Path.Combine(root.FullName, "CCServerProxies.sln")))
				root = root.Parent;
			// Reuses the test's configuration and framework folder names, e.g. output
			// bin/Debug/net8.0 gives projectFolder/bin/Debug/net8.0/assemblyName.dll.
			string program = Path.Combine(root.FullName, projectFolder, "bin", output.Parent.Name, output.Name, assemblyName + ".dll");
			ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + program + "\" " + arguments);
			info.RedirectStandardOutput = true;
			info.UseShellExecute = false;
			foreach (string setting in environment)
				info.Environment[setting.Substring(0, setting.IndexOf('='))] = setting.Substring(setting.IndexOf('=') + 1);
			return Process.Start(info);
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
			// rows is raw XML placed inside FamilyIndex after the categories.
			index.Append(rows + "</FamilyIndex>");
			Package pack = Conversion.GetNewPackage(family, Guid.Empty, Cache.Utils.CacheUtil.LIBRARY_URI, Cache.Utils.CacheUtil.FAMILY_TYPE);
			// Aspects pair by position with the byte arrays: FamilyStrings indexed by Lang,
			// FamilyIndex with an empty index.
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
