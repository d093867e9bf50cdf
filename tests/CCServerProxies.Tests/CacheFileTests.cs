using System;
using System.IO;
using CCServerProxies.Cache.Objects;
using CCServerProxies.Content;
using Xunit;

namespace CCServerProxies.Tests
{
	/// <summary>
	/// What a cache file keeps when it is read again by a new object, as after a restart.
	/// </summary>
	public class CacheFileTests : IDisposable
	{
		private TestEnvironment m_env = new TestEnvironment();

		public void Dispose()
		{
			m_env.Dispose();
		}

		private static LibraryInfo Info(string name)
		{
			LibraryInfo info = new LibraryInfo();
			info.LibraryName = name;
			info.DisplayName = name;
			return info;
		}

		[Fact]
		public void LibraryListFileFollowsFailedEmptiedAndOlderWrites()
		{
			string file = Path.Combine(Cache.Utils.CacheUtil.CacheRootFolder, "host", "LibraryList.xml");
			// A write that fails is tried again by the next one.
			Directory.CreateDirectory(file);
			LibraryList list = new LibraryList("host");
			list.FromClient(new[] { Info("A"), Info("B") }, true);
			Directory.Delete(file);
			list.BeginUpdate();
			list.EndUpdate();
			Assert.Equal("B", new LibraryList("host").Find("B").DisplayName);

			// A property the type no longer has is passed over, and those after it are read.
			File.WriteAllText(file, File.ReadAllText(file).Replace("<Property Name=\"LibraryName\"", "<Property Name=\"Retired\" Value=\"1\"></Property><Property Name=\"LibraryName\""));
			LibraryList again = new LibraryList("host");
			Assert.Equal("A", again.Find("A").DisplayName);
			Assert.Equal("B", again.Find("B").DisplayName);

			// A complete list left empty is not read back with its old entries.
			again.FromClient(new LibraryInfo[0], true);
			Assert.Null(new LibraryList("host").Find("A"));
		}

		[Fact]
		public void AspectAddedToAFullAspectIsKept()
		{
			FamilyAspectList aspects = new FamilyAspectList();
			aspects.SerializationFileRaw = "Aspects.xml";
			aspects.FromClient(new[] { TestEnvironment.Aspect("FamilyStrings", "en-us") }, new[] { TestEnvironment.Utf8("<en/>") }, false);
			aspects.AddAspectMap("FamilyStrings", true);
			aspects.BeginUpdate();
			aspects.FromClient(new[] { TestEnvironment.Aspect("FamilyStrings", "de-de") }, new[] { TestEnvironment.Utf8("<de/>") }, false);
			aspects.AddAspectMap("FamilyStrings", true);
			aspects.EndUpdate();

			FamilyAspectList read = new FamilyAspectList();
			read.SerializationFileRaw = "Aspects.xml";
			Content.FamilyAspect[] objs;
			byte[][] datas;
			Assert.True(read.ToClientByAspectName("FamilyStrings", out objs, out datas));
			Assert.Equal(2, objs.Length);
		}
	}
}
