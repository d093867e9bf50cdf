/*
 * Tests Conversion and NormalizeLocalization directly, with no library or environment. One test
 * takes a package apart into aspects and builds it again, comparing the two packages by their full
 * XML serialization. The other shows that normalization fills each of the LANGUAGES_COUNT
 * languages from the single name given and keeps a language outside that list.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using CCServerProxies.Content;
using Xunit;

namespace CCServerProxies.Tests
{
	public class ConversionTests
	{
		/// <summary>
		/// Serializes the whole package, so the comparison covers every field XmlSerializer writes.
		/// </summary>
		private static string Xml(Package pack)
		{
			StringWriter writer = new StringWriter();
			new XmlSerializer(typeof(Package)).Serialize(writer, pack);
			return writer.ToString();
		}

		[Fact]
		public void PackageWithTwoAspectsRoundTrips()
		{
			Package pack = Conversion.GetNewPackage(Guid.NewGuid(), Guid.NewGuid(), "ns", "Family");
			FamilyAspect[] aspects = { TestEnvironment.Aspect("FamilyStrings", "en-us"), TestEnvironment.Aspect("Model", "") };
			// There are two aspects: localized strings in en-us and a binary blob with no
			// language.
			Conversion.AddFamilyAspectsToPackage(pack, aspects, "", new byte[][] { Encoding.UTF8.GetBytes("<a/>"), new byte[] { 1, 2, 3 } });

			Guid id, revId;
			FamilyAspect[] outAspects;
			byte[][] outBlobs;
			// Takes the package apart into its ids, aspects and blobs.
			Conversion.PackageToFamilyAspects(pack, out id, out revId, out outAspects, out outBlobs);
			// The rebuilt package uses the ids that came out of the first package.
			Package again = Conversion.GetNewPackage(id, revId, "ns", "Family");
			Conversion.AddFamilyAspectsToPackage(again, outAspects, "", outBlobs);

			// Each aspect becomes one packet of the first type.
			Assert.Equal(2, again.@object[0].type[0].packet.Length);
			Assert.Equal(Xml(pack), Xml(again));
		}

		[Fact]
		public void NormalizeFillsMissingLanguagesFromTheOneGiven()
		{
			Category cat = TestEnvironment.NewCategory(Guid.NewGuid(), "Bolts");
			// The category is passed by ref, so it can come back replaced.
			NormalizeLocalization.NormalizeCategoryLocalization(ref cat);

			Assert.Equal(NormalizeLocalization.LANGUAGES_COUNT, cat.DisplayName.Length);
			foreach (Value value in cat.DisplayName)
				Assert.Equal("Bolts", value.Value1);
			// The filled-in languages include de-de.
			Assert.Contains(cat.DisplayName, v => v.lang == "de-de");

			// A language outside the list is kept beside the twenty.
			cat = TestEnvironment.NewCategory(Guid.NewGuid(), "Bolts");
			// Adds a second name in a language outside the list.
			cat.DisplayName = new Value[] { cat.DisplayName[0], new Value() };
			cat.DisplayName[1].lang = "eo";
			cat.DisplayName[1].Value1 = "Boltoj";
			NormalizeLocalization.NormalizeCategoryLocalization(ref cat);
			Assert.Equal(NormalizeLocalization.LANGUAGES_COUNT + 1, cat.DisplayName.Length);
			Assert.Contains(cat.DisplayName, v => v.lang == "eo" && v.Value1 == "Boltoj");
		}
	}
}
