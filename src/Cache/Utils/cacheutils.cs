using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using CCServerProxies.Cache.Objects;

namespace CCServerProxies.Cache.Utils
{
	#region Xml Extension Classes
	/// <summary>
	/// Xml Writer that supports filename
	/// </summary>
	class CacheXmlWriter : XmlTextWriter
	{
		string m_fileName;

		// gets the filename
		public string FileName
		{
			get { return m_fileName; }
		}

		public CacheXmlWriter(string fileName) :
			base(fileName, Encoding.UTF8)
		{
			m_fileName = fileName;
		}
	} // class CacheXmlWriter

	/// <summary>
	/// Xml Reader that supports filename
	/// </summary>
	class CacheXmlReader : XmlTextReader
	{
		string m_fileName;

		// gets the filename
		public string FileName
		{
			get { return m_fileName; }
		}

		public CacheXmlReader(string fileName) :
			base(fileName)
		{
			WhitespaceHandling = WhitespaceHandling.None;
			// A null resolver stops external entities and DTDs from being loaded while cache files
			// are read.
			XmlResolver = null;
			m_fileName = fileName;
		}
	} // class CacheXmlReader

	#endregion

	#region CacheUtil Class
	class CacheUtil
	{
		#region Constants
		public const string LIBRARYLIST = "LibraryList.xml";
		public const string LIBRARIES = "Libraries.xml";
		public const string CATEGORIES = "Categories.xml";
		public const string DOMAINS = "Domains.xml";
		public const string FAMILIES = "Families.xml";
		public const string FAMILYASPECTS = "FamilyAspects.xml";
		public const string CATICONFOLDER = "CatIcons\\";
		public const string CATICONS = "Icons.xml";
		public const string TOCCACHEFILE = "Tocs\\TocCache.xml";
		public const string LIBRARY_URI = "http://www.autodesk.com/msd/plm/schema/library";
		public const string FAMILY_TYPE = "Family";
		/// <summary>
		/// -1 passed to Monitor.TryEnter means waiting without a limit.
		/// </summary>
		public const int LOCKTIMEOUT = -1;
		public const byte NewCCState = Category.STAT_NONTOCCAT;
		public const byte State_WantParams = Category.STAT_PARAMETERS;
		public const byte State_WantSubcats = Category.STAT_SUBCATEGORIES;
		public const byte State_WantAttribs = Category.STAT_ATTRIBUTES;
		public const byte State_WantChangeTable = Category.STAT_DISPLAYNAMES;
		#endregion
		#region Static Members
		static string m_cacheRootFolder = null;
		public static Guid EmptyGuid = Guid.Empty;

		public static System.DateTime DefaultDateTime = System.DateTime.MinValue;
		public static string EmptyString = string.Empty;
		private static string m_familyLogFile;
		#endregion

		#region Static Properties
		public static string CacheRootFolder
		{
			get
			{
				// Avoid resolving the folder every time
				if (m_cacheRootFolder == null)
					m_cacheRootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Autodesk\Inventor 2027\Content Center\CMCache\".Replace('\\', Path.DirectorySeparatorChar));

				return m_cacheRootFolder;
			} // get
            set                       
            {
                m_cacheRootFolder = value;
            }
                
		} // property CacheRootFolder

		public static string FamilyLogFile
		{
			get
			{
				// Avoid reading the environment variable every time
				if (m_familyLogFile == null)
					m_familyLogFile = Environment.GetEnvironmentVariable("INVENTOR_CMCACHE_LOGFILE");

				return m_familyLogFile;
			} // get
		} // property FamilyLogFile

		static int m_revisionCheckInterval = -1;
		public static int RevisionCheckInterval
		{
			get
			{
				if (m_revisionCheckInterval == -1)
				{
					string val = Environment.GetEnvironmentVariable("INVENTOR_CMCACHE_CHECKINTERVAL");

					// A missing, unparsable or negative value falls back to 1000 ms. The value -1
					// doubles as "not yet read", so it is never kept.
					if (val == null || !Int32.TryParse(val, out m_revisionCheckInterval) || m_revisionCheckInterval < 0)
						m_revisionCheckInterval = 1000;
				} // if

				return m_revisionCheckInterval;
			} // get()
		} // property RevisionCheckInterval
		#endregion

		#region Static Functions
		/// <summary>
		/// Types not listed give null. An empty string is read as Guid.Empty, DateTime.MinValue or
		/// false, and it has to match ToXMLString.
		/// </summary>
		public static object FromXMLString(Type type, string str)
		{
			object obj = null;
			switch (type.Name)
			{
				case "Guid":
					if (string.IsNullOrEmpty(str))
						obj = Guid.Empty;
					else
						obj = XmlConvert.ToGuid(str);
					break;
				case "DateTime":
					if (string.IsNullOrEmpty(str))
						obj = DateTime.MinValue;
					else
						obj = XmlConvert.ToDateTime(str, XmlDateTimeSerializationMode.Local);
					break;
				case "Byte":
					obj = XmlConvert.ToByte(str);
					break;
				case "Int32":
					obj = XmlConvert.ToInt32(str);
					break;
				case "UInt64":
					obj = XmlConvert.ToUInt64(str);
					break;
				case "Int64":
					obj = XmlConvert.ToInt64(str);
					break;
				case "Boolean":
					if (string.IsNullOrEmpty(str))
						obj = false;
					else
						obj = XmlConvert.ToBoolean(str);
					break;
				case "String":
					obj = str;
					break;
			}
			return obj;
		} // FromXMLString()

		/// <summary>
		/// Empty guids, MinValue dates and false booleans give null, so they are left out of the
		/// XML and read back as defaults.
		/// </summary>
		public static string ToXMLString(object obj)
		{
			if (obj == null)
				return string.Empty;

			string str = null;
			switch (obj.GetType().Name)
			{
				case "Guid":
					if (!Guid.Empty.Equals(obj))
						str = obj.ToString();
					break;
				case "DateTime":
					if (DefaultDateTime != (DateTime)obj)
						str = XmlConvert.ToString((DateTime)obj, XmlDateTimeSerializationMode.Local);
					break;
				case "Byte":
					str = XmlConvert.ToString((byte)obj);
					break;
				case "Int32":
					str = XmlConvert.ToString((int)obj);
					break;
				case "Boolean":
					if ((bool)obj)
						str = XmlConvert.ToString((bool)obj);
					break;
				case "UInt64":
					str = XmlConvert.ToString((ulong)obj);
					break;
				case "Int64":
					str = XmlConvert.ToString((long)obj);
					break;
				case "String":
					str = (string)obj;
					break;
			}
			return str;
		} // ToXMLString()

		/// <summary>
		/// Checks if the provided state is set
		/// </summary>
		/// <param name="state">current state</param>
		/// <param name="constState">constant state</param>
		/// <returns>true if state is set, false if not</returns>
		public static bool HasState(byte state, byte constState)
		{
			return (state & constState) == constState;
		} // HasState()

		/// <summary>
		/// Add the new state to existing state
		/// </summary>
		/// <param name="state">current state</param>
		/// <param name="constState">new state</param>
		/// <returns>Newly created state</returns>
		public static byte AddState(byte state, byte constState)
		{
			return (byte)(state | constState);
		} // AddState()

		/// <summary>
		/// Returns the current time as milliseconds
		/// </summary>
		/// <returns>Returns the current time in milliseconds as unsigned integer</returns>
		public static UInt32 GetCurrentTime()
		{
			// Truncated to 32 bits, so the value wraps. Compare values only by unsigned
			// difference, as IsCheckRequired does.
			return (UInt32)(DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
		} // GetCurrentTime()
		#endregion
	} // class CacheUtil		
	#endregion
} // namespace CCServerProxies.Cache.Utils
