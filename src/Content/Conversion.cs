using System;
using System.Collections;
using System.Xml;
using CCServerProxies.Cache;
using CCServerProxies.Security;

namespace CCServerProxies.Content
{
	/// <summary>
	/// This class provides conversion methods for mapping manage data.
	/// </summary>
	internal class Conversion
	{
		/// <summary>
		/// Converts a package object to a set of family aspects.
		/// </summary>
		/// <param name="id">The object ID is returned in this parameter.</param>
		/// <param name="revId">The object revision ID is returned in this parameter.</param>
		/// <param name="aspects">The aspects of the data are returned in this parameter.</param>
		/// <param name="blobs">The blobs of the data are returned in this parameter.</param>
		public static void PackageToFamilyAspects(Package pack, out System.Guid id,
			out System.Guid revId, out FamilyAspect[] aspects, out byte[][] blobs)
		{
			if (pack == null) throw new System.ArgumentNullException();
			if (pack.@object == null) throw new System.ArgumentNullException();
			if (pack.@object.Length < 1) throw new System.ArgumentException();
			if (pack.@object[0].type == null) throw new System.ArgumentNullException();
			if (pack.@object[0].type.Length < 1) throw new System.ArgumentException();
			if (pack.@object[0].type[0].packet == null)
				throw new System.ArgumentNullException();
			if (pack.@object[0].type[0].packet.Length < 1)
				throw new System.ArgumentException();
			// Only the first object, its first type and that type's packets are read; any further
			// objects or types are ignored.
			revId = pack.@object[0].type[0].revision;
			// objectid must parse as a Guid, otherwise the constructor throws FormatException.
			id = new System.Guid(pack.@object[0].objectid);
			PackagePacket[] pps;
			int i;
			int cnt;
			pps = pack.@object[0].type[0].packet;
			cnt = pps.Length;
			aspects = new FamilyAspect[cnt];
			blobs = new byte[cnt][];
			for (i = 0; i < cnt; i++) {
				FamilyAspect fa;
				fa = new FamilyAspect();
				fa.AspectName = pps[i].aspect;
				// A packet without data keeps only its aspect name. Format and Index stay at their
				// defaults, and blobs[i] stays null.
				if (pps[i].data != null)
				{
					fa.Format = pps[i].data.format;
					fa.Index = pps[i].index;
					blobs[i] = pps[i].data.Value;
				}
				aspects[i] = fa;		// ignore namespace.  Aspects will always have namespace = ""
			}
		}
		/// <summary>
		/// Creates a new package object given an ID, revision ID, type namespace, and
		/// type name.
		/// </summary>
		public static Package GetNewPackage(System.Guid idObject, System.Guid revId,
			string strTypeNamespace, string strType)
		{
			Package pack;
			pack = new Package();
			pack.@object = new PackageObject[1];
			pack.@object[0] = new PackageObject();
			// Guid.ToString() uses the 36-character hyphenated form, which new Guid(string) parses
			// back in PackageToFamilyAspects.
			pack.@object[0].objectid = idObject.ToString();
			pack.@object[0].type = new PackageObjectType[1];
			pack.@object[0].type[0] = new PackageObjectType();
			pack.@object[0].type[0].name = strType;
			pack.@object[0].type[0].@namespace = strTypeNamespace;
			pack.@object[0].type[0].revision = revId;
			return pack;
		}
		/// <summary>
		/// Adds an array of family aspects to a package.
		/// </summary>
		public static void AddFamilyAspectsToPackage(Package pack, FamilyAspect[] fas,
			string strDataNamespace, byte[][] data)
		{
			if (pack == null) throw new System.ArgumentNullException();
			if (pack.@object == null) throw new System.ArgumentNullException();
			if (pack.@object.Length < 1) throw new System.ArgumentException();
			if (pack.@object[0].type == null) throw new System.ArgumentNullException();
			if (pack.@object[0].type.Length < 1) throw new System.ArgumentException();
			int i;
			int cnt;
			// fas and data are parallel arrays; data must have at least as many entries as fas,
			// and each entry must be non-null.
			cnt = fas.Length;
			PackagePacket[] pps;
			pps = new PackagePacket[cnt];
			// Any packets already on the type are replaced, not appended to.
			pack.@object[0].type[0].packet = pps;
			for (i = 0; i < cnt; i++) {
				PackagePacket pp;
				pp = new PackagePacket();
				pps[i] = pp;
				pp.aspect = fas[i].AspectName;
				pp.@namespace = strDataNamespace;
				pp.data = new PackagePacketData();
				pp.data.format = fas[i].Format;
				pp.data.sizeuncompressed = data[i].Length;
				pp.data.Value = data[i];
				pp.index = fas[i].Index;
				// Every packet is marked with the xml compression method, and sizeuncompressed is
				// the raw blob length.
				pp.data.compression = DataCompressionMethods.xml;
			}
		}
		/// <summary>
		/// Creates an XmlDocument with the given set of categories, libraries, and families.
		/// </summary>
		public static XmlDocument GetTocXmlDoc(SecurityContext secCtxt,
			TableOfContents toc, BriefLibraryInfo[] libInfo, string strLocale)
		{
			// Build a hashtable of the family guids with the corresponding datatype
			Hashtable htFamDatatype = new Hashtable();
			
			// Get the Parts Sub-Category of Data Types
			int index = 0;
			TOCCategory tocRootDataTypes;
			if (toc.Categories != null && toc.Categories.Length != 0)
			{
				// The do-while scans until it hits the data-type root id or runs out of
				// categories. After the loop, tocRootDataTypes holds the match or the last
				// category scanned, so the test below is needed to tell which.
				do
				{
					tocRootDataTypes = toc.Categories[index++];
				} while (tocRootDataTypes.InternalName.ToString() != "23b78d0f-2648-40c6-8793-ca6db495c9e8" &&
					toc.Categories.Length != index);

				if (tocRootDataTypes.InternalName.ToString() == "23b78d0f-2648-40c6-8793-ca6db495c9e8")
				{
					TOCCategory tocDataTypes;
					// A null or empty SubCategories finds nothing. Only the first sub-category
					// matching each id is read, because of the break.
					int cats = tocRootDataTypes.SubCategories == null ? 0 : tocRootDataTypes.SubCategories.Length;
					for (index = 0; index < cats; index++)
					{
						tocDataTypes = tocRootDataTypes.SubCategories[index];
						if (tocDataTypes.InternalName.ToString() == "c0e0b642-3bcb-4cc8-9e80-f96d35c4afa4")
						{
							// Push into the family 
							if (tocDataTypes.Families == null) break; // no families - nothing found
							// Hashtable.Add throws ArgumentException on a repeated key. A family
							// listed twice in one sub-category, or under more than one of these
							// sub-categories, stops the whole table of contents.
							foreach (TOCFamilyRef tfr in tocDataTypes.Families) htFamDatatype.Add(tfr.InternalName, "PART"); 
							break;
						}
					}

					// Get Features
					for (index = 0; index < cats; index++)
					{
						tocDataTypes = tocRootDataTypes.SubCategories[index];
						if (tocDataTypes.InternalName.ToString() == "9ce1a3c8-5164-4421-8b65-e51b0a387cfc")
						{
							// Push into the family 
							if (tocDataTypes.Families == null) break; // no families - nothing found
							foreach (TOCFamilyRef tfr in tocDataTypes.Families) htFamDatatype.Add(tfr.InternalName, "FEATURE"); 
							break;
						}
					}
					// Get assemblies
					for (index = 0; index < cats; index++)
					{
						tocDataTypes = tocRootDataTypes.SubCategories[index];
						if (tocDataTypes.InternalName.ToString() == "66e288fb-56d2-46d1-abb3-55a0821a164b")
						{
							// Push into the family 
							if (tocDataTypes.Families == null) break; // no families - nothing found
							foreach (TOCFamilyRef tfr in tocDataTypes.Families) htFamDatatype.Add(tfr.InternalName, "ASSEMBLY"); 
							break;
						}
					}

				}
			}

			// Create the root document
			XmlDocument xmlToc = new XmlDocument();
			xmlToc.AppendChild(xmlToc.CreateXmlDeclaration("1.0", "UTF-16", null));

			// Add the TOC node
			XmlElement nodeTableOfContents = xmlToc.CreateElement("TableOfContents");
			nodeTableOfContents.SetAttribute("SchemaVersion", "1.5");
			xmlToc.AppendChild(nodeTableOfContents);

			// Add the Libraries node
			XmlElement nodeLibraries = xmlToc.CreateElement("Libraries");
			nodeTableOfContents.AppendChild(nodeLibraries);
			foreach(TOCLibrary lib in toc.Libraries)
			{
				// The inner loop leaves libInfoIndex equal to libInfo.Length when no entry matches.
				// Libraries without a BriefLibraryInfo entry are left out of the output entirely.
				int libInfoIndex = 0;
				foreach (BriefLibraryInfo libinfo in libInfo)
				{
					if (libinfo.LibraryId == lib.InternalName) break;
					libInfoIndex++;
				}
				if (libInfoIndex < libInfo.Length)
				{
					XmlElement nodeLibrary = xmlToc.CreateElement("Library");
					nodeLibrary.SetAttribute("AttachName", lib.DisplayName);
					nodeLibrary.SetAttribute("DisplayName", libInfo[libInfoIndex].DisplayName);
					nodeLibrary.SetAttribute("InternalName", lib.InternalName.ToString());
					nodeLibrary.SetAttribute("RevisionId", lib.RevisionId.ToString());
					nodeLibrary.SetAttribute("DefaultLanguage", libInfo[libInfoIndex].Language);
					nodeLibrary.SetAttribute("ReadOnly", libInfo[libInfoIndex].ReadOnly? "true" : "false");
					nodeLibrary.SetAttribute("Icon", libInfo[libInfoIndex].Icon);
					nodeLibraries.AppendChild(nodeLibrary);
				}
			}

			// Add the Families node
			XmlElement nodeFamilies = xmlToc.CreateElement("Families");
			nodeTableOfContents.AppendChild(nodeFamilies);
			if (toc.Families != null && toc.Families.Length > 0)
			{
				foreach(TOCFamily fam in toc.Families)
				{
					// Populate the family node and add it to the families node
					XmlElement nodeFamily = xmlToc.CreateElement("Family");
					nodeFamily.SetAttribute("DisplayName", fam.DisplayName);
					nodeFamily.SetAttribute("InternalName", fam.InternalName.ToString());
					nodeFamily.SetAttribute("Library", fam.Library.ToString());
					nodeFamily.SetAttribute("StandardsOrg", fam.StandardsOrg);
					nodeFamily.SetAttribute("Manufacturer", fam.Manufacturer);
					nodeFamily.SetAttribute("Description", fam.Description);
					nodeFamily.SetAttribute("RevisionId", fam.RevisionId.ToString());
					
					// Push the datatype in
					if (htFamDatatype[fam.InternalName] == null) nodeFamily.SetAttribute("DataType", "PART");
					else nodeFamily.SetAttribute("DataType", htFamDatatype[fam.InternalName].ToString());
					
					if (fam.HealthStatusSpecified)
						nodeFamily.SetAttribute("HealthStatus", fam.HealthStatus.ToString());

					if (fam.SourceRevisionIdSpecified)
						nodeFamily.SetAttribute("SourceRevisionId", fam.SourceRevisionId.ToString());
					if (fam.FromSourceSpecified)
						nodeFamily.SetAttribute("FromSource", fam.FromSource.ToString());
					if (fam.SourceMonikerSpecified)
						nodeFamily.SetAttribute("SourceMoniker", fam.SourceMoniker.ToString());
					// SrcActive is written only when it is specified and false, so a missing
					// attribute means active.
					if (fam.SourceActiveSpecified && (fam.SourceActive == false))
						nodeFamily.SetAttribute("SrcActive", "false");
					nodeFamily.SetAttribute("LastModifiedTime", fam.LastModifiedTime);
					
					nodeFamilies.AppendChild(nodeFamily);
				}
			}

			// Add the Categories Node
			ArrayList strCategoryIds = new ArrayList();
			XmlElement nodeCategories = xmlToc.CreateElement("Categories");
			nodeTableOfContents.AppendChild(nodeCategories);
			if (toc.Categories != null && toc.Categories.Length > 0)
			{
				foreach (TOCCategory cat in toc.Categories)
				{
					// Each top-level category goes in as a one-element array. Inside the callee,
					// strDomainName is not reset between loop entries, so a shared array would
					// give every later sibling the first sibling's domain.
					TOCCategory[] tcats = {cat};
					SerializeCategoryElement(secCtxt, xmlToc, nodeCategories, tcats, strCategoryIds, htFamDatatype, "", strLocale);
				}
			}
			return xmlToc;

		}
		/// <summary>
		/// Writes one Category element per entry in cats, with its parameters, family references
		/// and subcategories nested beneath it. The domain is resolved only when strDomainName
		/// arrives empty, which happens for top-level categories. Every subcategory inherits its
		/// parent's domain through the recursive call. The method always returns true.
		/// </summary>
		private static bool SerializeCategoryElement (SecurityContext secCtxt, XmlDocument xmlToc,
			XmlElement nodeParent, TOCCategory[] cats, ArrayList strCategoryIds, Hashtable htFamilyDatatype, string strDomainName,
			string strLocale)
		{
			bool bRet = true;
			foreach (TOCCategory cat in cats)
			{
         
				// This branch runs only for top-level categories; recursion always passes a
				// non-empty domain. Once set, the value also carries into the subcategory call at
				// the end of this iteration.
				if (strDomainName.Length == 0)
				{
					string strGuid = cat.InternalName.ToString();
					if (strGuid == "23b78d0f-2648-40c6-8793-ca6db495c9e8")
						strDomainName = "uri://www.autodesk.com/MSD/AIS/DataType";
					else if (strGuid == "cd87c42b-3e48-431e-b5c0-1cbeb14dfe77")
						strDomainName = "uri://www.autodesk.com/MSD/AIS/LegacyMap";
					else if (strGuid == "924fff40-ddd0-4eff-ad42-30e3774ef79e")
						strDomainName = "uri://www.autodesk.com/MSD/AIS/LegacyMapDA";
					else if (strGuid == "6dcb1cf2-93f5-405b-9513-8e87baf7e4d1")
						strDomainName = "uri://www.autodesk.com/MSD/AIS/LegacyMapR10";
					else if (strGuid == "4347fa0f-2144-441d-94cd-e3e15c92b736")
						strDomainName = "uri://www.autodesk.com/MSD/AIP/TubeAndPipe";
					else if (strGuid == "dfeab48a-acc2-4514-a11c-1b8dc28c3d5f")
						strDomainName = "uri://www.autodesk.com/MSD/AIP/LegacyMap";
					else if (strGuid == "6c18f29a-e484-4d57-9b39-718b4a0816c0")
						strDomainName = "uri://www.autodesk.com/MSD/FEATURE/Features";
					else if (strGuid == "e4a7e005-5e42-4d16-b293-125e7f0d0512")
						strDomainName = "uri://www.autodesk.com/MSD/AIP/CableAndHarness";
					else if (strGuid == "e4da775c-781d-43d5-af7c-5136215cf5a6")
						strDomainName = "uri://www.autodesk.com/MSD/AIS/StandardParts";
					else if (strGuid == "66e288fb-56d2-46d1-abb3-55a0821a164b")
						strDomainName = "uri://www.autodesk.com/MSD/Assembly/Assemblies";
					else if (strGuid == "e718353b-59c6-4090-b206-dc3c62f38fbd")
						strDomainName = "uri://www.autodesk.com/MSD/Assembly/Assemblies";
					else if (strGuid == "5aa15e00-363f-49f2-933f-16f664388e3f")
						strDomainName = "uri://www.autodesk.com/MSD/AIS/StandardParts";
					else if (strGuid == "089c4875-fa83-4c05-b084-43b9cc11f5ed")
						strDomainName = "uri://www.autodesk.com/MSD/AIS/StandardParts";
					else if (strGuid == "7f7aeb1f-a693-4053-b835-cee3144e0d98")
						strDomainName = "uri://www.autodesk.com/MSD/AIS/StandardParts";
					else
					{
						// We need to check whether a new domain has been configured for
						// this category.
						try
						{
							// Any exception from the cache or content service lookups is swallowed
							// by the empty catch below. The category then falls through to the
							// default domain.
							string strLibraryName = CacheManager.GetLibNameByGuid(secCtxt, cat.Library);
							if (!string.IsNullOrEmpty(strLibraryName))
							{
								Domain[] catDomainsList = ContentServiceMethods.GetCategoryDomains(secCtxt, strLibraryName);
								foreach(Domain catDomain in catDomainsList)
								{
									// Only domains under this prefix are probed. The first one
									// that returns the category wins, so the order of the domain
									// list matters.
									if (catDomain.Name.StartsWith("uri://www.autodesk.com/MSD/NewDomain/"))
									{
										if (ContentServiceMethods.GetCategory(secCtxt, strLibraryName,
											catDomain.Name, cat.InternalName.ToString(), strLocale, false, false, false) != null)
										{
											strDomainName = catDomain.Name;
											break;
										}
									}
								}
							}
						}
						catch
						{
						}
						// This default applies both when no configured domain matched and when the
						// lookup threw.
						if (strDomainName.Length == 0)
							strDomainName = "uri://www.autodesk.com/MSD/AIS/StandardParts";
					}
				}
				// Create the Category element and fill its attributes.  Add this element.
				XmlElement nodeCategory = xmlToc.CreateElement("Category");
				nodeCategory.SetAttribute("DisplayName", cat.DisplayName);
				nodeCategory.SetAttribute("InternalName", cat.InternalName.ToString());
				nodeCategory.SetAttribute("Domain", strDomainName);
				nodeCategory.SetAttribute("RevisionId", cat.RevisionId.ToString());
				nodeCategory.SetAttribute("Mnemonic", cat.Mnemonic);
				if (cat.HiddenSpecified)
					nodeCategory.SetAttribute("Hidden", cat.Hidden? "true" : "false");
				// An empty or null VersionTime is replaced by the current UTC time in the "u"
				// sortable format ("yyyy-MM-dd HH:mm:ssZ").
				if ((cat.VersionTime == null) || (cat.VersionTime == ""))
				{
					nodeCategory.SetAttribute("VersionTime", DateTime.UtcNow.ToString("u"));
				}
				else
				{
					nodeCategory.SetAttribute("VersionTime", cat.VersionTime);
				}
				nodeCategory.SetAttribute("Library", cat.Library.ToString());
				nodeCategory.SetAttribute("SpecialAuthoring", cat.SpecialAuthoring);
				nodeParent.AppendChild(nodeCategory);

				// maintain a list of category guids because we want to flag attribute tables owned by categories that don't exist
				strCategoryIds.Add(cat.InternalName);

				// add the parameters for this category
				if ( cat.Parameters != null)
					SerializeCategoryParametersElement(xmlToc, nodeCategory, cat.Parameters);

				// Add the families belonging to this category
				if ( cat.Families != null)
				{
					foreach(TOCFamilyRef fam in cat.Families)
					{
						// create the node to hold the link
						XmlElement nodeFamilyRef = xmlToc.CreateElement("FamilyReference");
						nodeFamilyRef.SetAttribute("InternalName", fam.InternalName.ToString());
						
						// Push the datatype in
						string strFamDatatype = (string)htFamilyDatatype[fam.InternalName];
						if (strFamDatatype != null && strFamDatatype.Length > 0)
							nodeFamilyRef.SetAttribute("DataTypeCategory", strFamDatatype);
						else
							nodeFamilyRef.SetAttribute("DataTypeCategory", "PART");


						nodeCategory.AppendChild(nodeFamilyRef);
					}
				}

				// add the subcategories
				if ( cat.SubCategories != null)
				{
					bRet = SerializeCategoryElement(secCtxt, xmlToc, nodeCategory, cat.SubCategories, strCategoryIds, htFamilyDatatype, strDomainName, strLocale);
				}
			}//for each TOCCategory
			return bRet;
		}

		// given an XmlDocument, an XmlElement, and an array of TOCCategoryParameter objects
		// add an XML node for each parameter to the document.
		// This function calls itself recursively if the parameter has its own array of parameters
		private static bool  SerializeCategoryParametersElement(XmlDocument xmlToc, XmlElement nodeCat, TOCCategoryParameter[] cpParams)
		{
			foreach (TOCCategoryParameter cpParam in cpParams)
			{
				// A parameter with this id emits no element of its own. Its sub-parameters are
				// attached directly to the enclosing node instead, which flattens one level.
				if (cpParam.InternalName.ToString() != "0e0e4fa4-3bd3-4656-a22e-4e07c8c476f8")
				{
					XmlElement nodeCatParam = xmlToc.CreateElement("CategoryParameter");
					nodeCatParam.SetAttribute("DisplayName", cpParam.DisplayName);
					nodeCatParam.SetAttribute("InternalName", cpParam.InternalName.ToString());
					nodeCatParam.SetAttribute("Optional", cpParam.Optional? "true" : "false");
					nodeCatParam.SetAttribute("DefinitionOnly", cpParam.DefinitionOnly? "true" : "false");
					nodeCatParam.SetAttribute("IndexedSearch", cpParam.IndexedSearch? "true" : "false");
					nodeCatParam.SetAttribute("Mnemonic", cpParam.Mnemonic);
					if (cpParam.AppliesToMember != null && cpParam.AppliesToMember != string.Empty)
					{
						nodeCatParam.SetAttribute("AppliesToMember", cpParam.AppliesToMember);
					}
					nodeCatParam.SetAttribute("ValueType", cpParam.ValueType);
					if (cpParam.Repeatable)
						nodeCatParam.SetAttribute("Repeatable", cpParam.Repeatable? "true" : "false");
					nodeCatParam.SetAttribute("UnitType", cpParam.UnitType);
					if (cpParam.UsesDefinition != Guid.Empty)
					{
						nodeCatParam.SetAttribute("UsesDefinition", cpParam.UsesDefinition.ToString());
					}
					if (cpParam.ValueLocalized)
					{
						nodeCatParam.SetAttribute("ValueLocalized", cpParam.ValueLocalized ? "true" : "false");
					}
					if (cpParam.SubParameters != null && cpParam.SubParameters.Length != 0)
					{
						// SetAttribute replaces the ValueType written above. Any parameter with
						// sub-parameters is therefore reported as a structure, whatever its own
						// ValueType says.
						nodeCatParam.SetAttribute("ValueType", "structure");
						SerializeCategoryParametersElement (xmlToc, nodeCatParam, cpParam.SubParameters);
					}
					nodeCat.AppendChild(nodeCatParam);
				}
				else if (cpParam.SubParameters != null)
				{
					SerializeCategoryParametersElement (xmlToc, nodeCat, cpParam.SubParameters);
				}
			}
			return true;
		}
	}
}
