/*
 * Data shapes passed in and out of the content interface: library info, categories with their
 * parameters and attributes, domains, families and their aspects, derived-family links,
 * table-of-contents entries, queries and data packages. The desktop provider stores category
 * display names, attributes and whole parameters as XML made by XmlSerializer from these types, so
 * renaming or retyping a field changes what stored XML can be read back. Fields marked XmlIgnore
 * are left out of that XML; a provider sets them beside the value they describe.
 */
using System;
using System.Xml.Serialization;

namespace CCServerProxies.Content
{
	//Summary
	// Data contracts of the content service, in the shape of generated web-service classes:
	// public fields, and a ...Specified flag beside each optional value.
	//

	public class LibraryInfo
	{
		/// <summary>
		/// The desktop provider keeps these as XML in the Info table and reads a NULL column back
		/// as an empty array.
		/// </summary>
		public CategoryAttribute[] Attributes;
		public string DefaultLanguage;
		public string DisplayName;
		public string DisplayVersion;
		public string Icon;
		public Guid LibraryId;
		public string LibraryName;
		/// <summary>
		/// Stored as the integer 1 or 0.
		/// </summary>
		public bool ReadOnly;
		/// <summary>
		/// The desktop provider replaces this with a new Guid on every change to the library, and
		/// GetTableOfContentsVersion returns it.
		/// </summary>
		public Guid RevisionId;
		public bool SupportsFullText;
	}

	/// <summary>
	/// A value type: callers fill the elements of a new array in place.
	/// </summary>
	public struct BriefLibraryInfo
	{
		public long ID;
		public Guid LibraryId;
		public string Language;
		public string Icon;
		public bool ReadOnly;
		public string DisplayName;
	}

	/// <summary>
	/// PropertyValue finds an attribute whose Name is a property Guid in its string form; the table
	/// of contents reads the one named "_units".
	/// </summary>
	public class CategoryAttribute
	{
		public string Name;
		public string Value;
	}

	/// <summary>
	/// One localized string; lang is matched case-insensitively when a name is picked for a
	/// language.
	/// </summary>
	public class Value
	{
		public string lang;
		public string Value1;
	}

	public class Category
	{
		public Guid InternalName;
		/// <summary>
		/// Filled on reading with the name in the requested language, or null when DisplayName has
		/// no entry for it.
		/// </summary>
		public string DisplayName1;
		public Value[] DisplayName;
		public string DisplayNameId;
		public string DomainName;
		public long Id;
		public bool IsDomain;
		public DateTime LastModDate;
		/// <summary>
		/// The desktop provider sets this to true whenever it fills LastModDate.
		/// </summary>
		[XmlIgnore]
		public bool LastModDateSpecified;
		public Guid Revision;
		/// <summary>
		/// Base64 text of the icon bytes stored for the category.
		/// </summary>
		public string Icon;
		public CategoryAttribute[] Attributes;
		public CategoryParameter[] CategoryParameter;
		public Category[] Subcategories;
	}

	public class CategoryParameter
	{
		public Guid InternalName;
		public Guid BaseParamName;
		/// <summary>
		/// Set on reading from DisplayName for the requested language, in sub-parameters too.
		/// </summary>
		public string DisplayName1;
		public Value[] DisplayName;
		public string DisplayNameId;
		public bool isDefOnly;
		public bool isLocalizable;
		public bool isModifier;
		public bool isOptional;
		/// <summary>
		/// The table of contents reports the opposite as IndexedSearch.
		/// </summary>
		public bool NoIndex;
		/// <summary>
		/// Copied into the table of contents as ValueType; its UnitType comes from the "_units"
		/// attribute instead.
		/// </summary>
		public string UnitType;
		public CategoryAttribute[] Attributes;
		/// <summary>
		/// Sub-parameters; they are stored inside their parent's XML, not as rows of their own.
		/// </summary>
		public CategoryParameter[] CategoryParameter1;
	}

	public class CategoryIcon
	{
		public byte[] Icon;
		/// <summary>
		/// -1 when the category is unknown or has no icon.
		/// </summary>
		public long Id;
		public Guid InternalName;
	}

	public class Domain
	{
		public long Id;
		public string Name;
		/// <summary>
		/// True when the stored Hidden flag is 0.
		/// </summary>
		public bool IsVisible;
		/// <summary>
		/// Given a new Guid when the domain is created and whenever its hidden flag is set.
		/// </summary>
		public Guid Version;
	}

	public class Family
	{
		public Guid FamilyId;
		public Guid RevisionId;
	}

	public class FamilyAspect
	{
		public string AspectName;
		public string Format;
		/// <summary>
		/// A null Index is stored as the empty string, and lookups turn null into "" the same way.
		/// </summary>
		public string Index;
	}

	public class DerivedFamilyLink
	{
		public bool Active;
		public long Id;
		public Guid SrcLibrary;
		/// <summary>
		/// The three flags are set together whenever a link is read.
		/// </summary>
		[XmlIgnore]
		public bool SrcLibrarySpecified;
		public Guid SrcMoniker;
		[XmlIgnore]
		public bool SrcMonikerSpecified;
		public Guid SrcRevisionId;
		[XmlIgnore]
		public bool SrcRevisionIdSpecified;
	}

	public class TableOfContents
	{
		public TOCLibrary[] Libraries;
		public TOCCategory[] Categories;
		public TOCFamily[] Families;
		public string lang;
	}

	public class TOCLibrary
	{
		public string DisplayName;
		public Guid InternalName;
		public Guid RevisionId;
	}

	public class TOCCategory
	{
		public string DisplayName;
		public bool Hidden;
		[XmlIgnore]
		public bool HiddenSpecified;
		public Guid InternalName;
		public Guid Library;
		public string Mnemonic;
		public Guid RevisionId;
		public string SpecialAuthoring;
		/// <summary>
		/// The category's last change, in the "u" format.
		/// </summary>
		public string VersionTime;
		public TOCCategory[] SubCategories;
		public TOCCategoryParameter[] Parameters;
		/// <summary>
		/// The families whose FamilyIndex lists this category.
		/// </summary>
		public TOCFamilyRef[] Families;
	}

	public class TOCFamilyRef
	{
		public Guid InternalName;
	}

	public class TOCCategoryParameter
	{
		public Guid InternalName;
		public string DisplayName;
		public Guid UsesDefinition;
		[XmlIgnore]
		public bool UsesDefinitionSpecified;
		public bool DefinitionOnly;
		[XmlIgnore]
		public bool DefinitionOnlySpecified;
		public bool ValueLocalized;
		[XmlIgnore]
		public bool ValueLocalizedSpecified;
		public bool Optional;
		[XmlIgnore]
		public bool OptionalSpecified;
		public bool Repeatable;
		[XmlIgnore]
		public bool RepeatableSpecified;
		public bool IndexedSearch;
		public string UnitType;
		public string ValueType;
		public string AppliesToMember;
		public string Mnemonic;
		public TOCCategoryParameter[] SubParameters;
	}

	public class TOCFamily
	{
		public Guid InternalName;
		public Guid RevisionId;
		/// <summary>
		/// The stored round-trip ("o") timestamp text, passed through unchanged.
		/// </summary>
		public string LastModifiedTime;
		public Guid Library;
		public string DisplayName;
		public string Description;
		public string Manufacturer;
		public string StandardsOrg;
		public Guid FromSource;
		[XmlIgnore]
		public bool FromSourceSpecified;
		public Guid SourceRevisionId;
		[XmlIgnore]
		public bool SourceRevisionIdSpecified;
		public Guid SourceMoniker;
		[XmlIgnore]
		public bool SourceMonikerSpecified;
		public bool SourceActive;
		[XmlIgnore]
		public bool SourceActiveSpecified;
		public int HealthStatus;
		[XmlIgnore]
		public bool HealthStatusSpecified;
	}

	/// <summary>
	/// A query of Search (Category, Parameter, Operator, Value) or of SearchFullText (Text,
	/// Language).
	/// </summary>
	public class ContentQuery
	{
		public Guid Category;
		public Guid Parameter;
		/// <summary>
		/// One of "contains", "=", "&lt;&gt;", "&lt;", "&gt;", "&lt;=" or "&gt;="; any other throws
		/// in the desktop Search.
		/// </summary>
		public string Operator;
		public string Value;
		public string Text;
		public string Language;
	}

	/// <summary>
	/// Limits families to the standards organizations listed; null or empty filters nothing.
	/// </summary>
	public class DBFilter
	{
		public string[] StandardsOrgs;
	}

	public class CategoryParameterValue
	{
		public Guid FamilyId;
		public string RowId;
		public Guid ParameterId;
		public string Value;
	}

	public class Package
	{
		public PackageObject[] @object;
	}

	public class PackageObject
	{
		public string objectid;
		public PackageObjectType[] type;
	}

	public class PackageObjectType
	{
		public string name;
		public string @namespace;
		public Guid revision;
		public PackagePacket[] packet;
	}

	public class PackagePacket
	{
		public string aspect;
		public string @namespace;
		public string index;
		public PackagePacketData data;
	}

	public class PackagePacketData
	{
		public string format;
		public int sizeuncompressed;
		public DataCompressionMethods compression;
		public byte[] Value;
	}

	public enum DataCompressionMethods
	{
		/// <summary>
		/// The only member.
		/// </summary>
		xml
	}
}
