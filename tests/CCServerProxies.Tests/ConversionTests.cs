using System;
using System.Text;
using CCServerProxies.Content;
using Xunit;

namespace CCServerProxies.Tests
{
	public class ConversionTests
	{
		[Fact]
		public void PackageWithTwoAspectsRoundTrips()
		{
			Guid family = Guid.NewGuid();
			Guid revision = Guid.NewGuid();
			Package pack = Conversion.GetNewPackage(family, revision, "ns", "Family");
			FamilyAspect[] aspects = { TestEnvironment.Aspect("FamilyStrings", "en-us"), TestEnvironment.Aspect("Model", "") };
			byte[][] blobs = { Encoding.UTF8.GetBytes("<a/>"), new byte[] { 1, 2, 3 } };
			Conversion.AddFamilyAspectsToPackage(pack, aspects, "", blobs);

			Guid id, revId;
			FamilyAspect[] outAspects;
			byte[][] outBlobs;
			Conversion.PackageToFamilyAspects(pack, out id, out revId, out outAspects, out outBlobs);

			Assert.Equal(family, id);
			Assert.Equal(revision, revId);
			Assert.Equal(2, outAspects.Length);
			for (int i = 0; i < 2; i++)
			{
				Assert.Equal(aspects[i].AspectName, outAspects[i].AspectName);
				Assert.Equal(aspects[i].Index, outAspects[i].Index);
				Assert.Equal(aspects[i].Format, outAspects[i].Format);
				Assert.Equal(blobs[i], outBlobs[i]);
			}
		}

		[Fact]
		public void PackageWithoutObjectsIsRefused()
		{
			Guid id, revId;
			FamilyAspect[] aspects;
			byte[][] blobs;
			Package pack = new Package();
			pack.@object = new PackageObject[0];
			Assert.Throws<ArgumentException>(() => Conversion.PackageToFamilyAspects(pack, out id, out revId, out aspects, out blobs));
		}

		[Fact]
		public void NormalizeFillsMissingLanguagesFromTheOneGiven()
		{
			Category cat = TestEnvironment.NewCategory(Guid.NewGuid(), "Bolts");
			NormalizeLocalization.NormalizeCategoryLocalization(ref cat);

			Assert.Equal(NormalizeLocalization.LANGUAGES_COUNT, cat.DisplayName.Length);
			foreach (Value value in cat.DisplayName)
				Assert.Equal("Bolts", value.Value1);
			Assert.Contains(cat.DisplayName, v => v.lang == "de-de");
		}
	}
}
