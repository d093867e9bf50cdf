/*
 * Caches a family aspect's descriptive fields (name, format, index) as a cache object and keeps
 * its binary payload in a separate file under SerializationFolder, in a subfolder named after the
 * format. The key is built from the aspect name and index joined by an underscore and parsed back
 * the same way. FromClient fills the object from a client aspect or from raw bytes inside
 * BeginUpdate/EndUpdate and sets STAT_ALL. ToClient hands back the fields or the file contents
 * only while STAT_ALL is held and no refresh is pending. OnRemove deletes the payload file along
 * with the cache entry.
 */
using System;
using CCServerProxies.Cache.Base;
using System.IO;
using ClientAspect = CCServerProxies.Content.FamilyAspect;

namespace CCServerProxies.Cache.Objects
{
	class FamilyAspect : CacheObject, ISimpleObjectConversion<ClientAspect>,
		ISimpleObjectConversion<byte[]>
	{
		string m_aspectName = Utils.CacheUtil.EmptyString;
		string m_format = Utils.CacheUtil.EmptyString;
        string m_index;
		string m_dataFileName = Utils.CacheUtil.EmptyString;

		public FamilyAspect(string key) : base(key){}

		#region Cacheobject properties
		[CacheXmlIgnore]
		public override string Key
		{
			// Key is computed from AspectName and Index rather than stored; the setter splits an
			// incoming key back into those two properties, and each of them flags IsModified only
			// when its value changes.
			get { return GetKeyFromClient(AspectName, Index); }
			protected set
			{
				string n, i;
				GetPropertyFromKey(value, out n, out i);
				AspectName = n;
				Index = i;
			}
		}
		#endregion

		#region Properties
		public string AspectName
		{
			get { return m_aspectName; }
			protected set
			{
				if (m_aspectName != value)
				{
					m_aspectName = value;
					IsModified = true;
				}
			}
		}

		public string Format
		{
			get { return m_format; }
			protected set
			{
				if (m_format != value)
				{
					m_format = value;
					IsModified = true;
				}
			}
		}

		public string Index
		{
			get { return m_index; }
			protected set
			{
				if (m_index != value)
				{
					m_index = value;
					IsModified = true;
				}
			}
		}

		protected string DataFileName
		{
			get { return m_dataFileName; }
			private set
			{
				if (m_dataFileName != value)
				{
					m_dataFileName = value;
					IsModified = true;
				}
			}
		}
		#endregion

		#region File Access
		/// <summary>
		/// An empty Format falls back to "dat". The first call with no stored name picks a new
		/// Guid-based file name and records it in DataFileName, so later calls resolve to the same
		/// file; for example, Format "png" gives SerializationFolder/png/&lt;guid&gt;.png.
		/// </summary>
		string GetDataFileName()
		{
			string format = Format;
			if (string.IsNullOrEmpty(format))
                format = "dat";

			string fmtDir = Path.Combine(SerializationFolder, format);

			if (DataFileName == Utils.CacheUtil.EmptyString)
			{
				string fileName = string.Format("{0}.{1}", Guid.NewGuid(), format);
				string fileFullName = Path.Combine(fmtDir, fileName);
				DataFileName = fileName;

				return fileFullName;
			}

			return Path.Combine(fmtDir, DataFileName);
		}

		[CacheXmlIgnore]
		protected byte[] Data
		{
			#region Get data
			get
			{
				// With no file name ever assigned there is no payload, so null is returned without
				// touching the disk; any read failure below also ends in null.
				if (DataFileName == Utils.CacheUtil.EmptyString)
					return null;
				
				string dataFileName = GetDataFileName();
				FileStream fStream = null;

				try
				{
					fStream = File.Open(dataFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
					byte[] data = new byte[fStream.Length];

					fStream.ReadExactly(data);

					return data;
				}
				catch
				{
				}
				finally
				{
					if (fStream != null)
						fStream.Close();
				}

				// something went wrong, return no data
				return null;
			} // get
			#endregion

			#region Set data
			set
			{
				FileStream fStream = null;
				BinaryWriter writer = null;
				string fileName = null;

				try
				{
					// Without a serialization folder the bytes are dropped and no file name is
					// assigned.
					if (string.IsNullOrEmpty(SerializationFolder))
						return;

					fileName = GetDataFileName();
					fStream = File.Create(fileName);
					writer = new BinaryWriter(fStream);
					// BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so
					// the getter can read the whole file back as the payload.
					writer.Write(value);
				}
				catch
				{
					// A null stream means File.Create threw, as it does when the format subfolder
					// is missing; the folder is created and the write retried once, and a second
					// failure is swallowed.
					if (fStream == null)
					{
						// Check if the directory exists and recreate it
						try
						{
							string dirName = Path.GetDirectoryName(fileName);
							if (!Directory.Exists(dirName))
								Directory.CreateDirectory(dirName);

							fStream = File.Create(fileName);
							writer = new BinaryWriter(fStream);
							writer.Write(value);
						}
						catch
						{ }
					}
				}
				finally
				{
					if (writer != null)
						writer.Close();

					if (fStream != null)
						fStream.Close();
				}
			}
			#endregion
		}
		#endregion

		#region Base Class Members
		public override void OnRemove()
		{
			base.OnRemove();

			try
			{
				// remove the data file
				if (!string.IsNullOrEmpty(SerializationFolder) &&
                    DataFileName != Utils.CacheUtil.EmptyString)
				{
					// Rebuilds the same path as GetDataFileName, including the "dat" fallback,
					// without calling it, so removal never assigns a new file name.
					string format = Format;
					if (string.IsNullOrEmpty(format))
						format = "dat"; // this format will be created in the get function

					File.Delete(Path.Combine(Path.Combine(SerializationFolder, format), DataFileName));
				}
			}
			catch { }
		}
		#endregion

		#region Public Static Members
        public static string GetKeyFromClient(ClientAspect obj)
        {
            return GetKeyFromClient(obj.AspectName, obj.Index);
        }

        /// <summary>
        /// A null or empty index gives the bare aspect name; ("Side", "2") gives "Side_2".
        /// </summary>
        public static string GetKeyFromClient(string aspectName, string index)
        {
            if (!String.IsNullOrEmpty(index))
                return string.Format("{0}_{1}", aspectName, index);
            else
                return aspectName;
        }

        public static void GetPropertyFromKey(string key, out string aspect, out string index)
        {
            aspect = index = string.Empty;
            // A key with two or more underscores splits into three or more parts and leaves both
            // outputs empty, e.g. "A_B_C"; a single part yields the name with a null index,
            // matching GetKeyFromClient's form for a missing index.
            string[] both = key.Split('_');
            if (both.Length == 2)
            {
                aspect = both[0];
                index = both[1];
            }
            else if (both.Length == 1)
            {
                aspect = both[0];
                index = null;
            }
        }
		#endregion

		#region ISimpleObjectConversion<ClientAspect> Members

		public bool ToClient(out ClientAspect obj)
		{
			OnVisit();

			obj = null;

			// if the aspect is not in valid state or refresh is required, then return false
			if (!HasState(STAT_ALL) || IsRefreshRequired)
				return false;

			obj = new ClientAspect();

			obj.AspectName = AspectName;
			obj.Format = Format;
			obj.Index = Index;

			return true;
		}

		#endregion

		#region ISimpleObjectConversion<byte[]> Members

		public bool ToClient(out byte[] obj)
		{
			OnVisit();

			obj = null;
			if (!HasState(STAT_ALL) || IsRefreshRequired)
				return false;

			// Data reads the payload file, so a missing file or failed read makes this call report
			// false.
			obj = Data;

			return obj != null;
		} // ToClient() byte[]

		#endregion

		#region ClientAspect-> CacheObject
		public void FromClient(ClientAspect aspect)
		{
			OnVisit();

            BeginUpdate();
			
			AspectName = aspect.AspectName;
			Format = aspect.Format;
            Index = aspect.Index;
			IsRefreshRequired = false;
			SetState(STAT_ALL);

			EndUpdate();
		} // FromClient() ClientAspect

		public void FromClient(byte[] data)
		{
			OnVisit();

			BeginUpdate();

			// Assigning Data writes the file immediately; STAT_ALL is set even if that write
			// fails, and ToClient(byte[]) then reports false when the read returns null.
			Data = data;
			IsRefreshRequired = false;
			SetState(STAT_ALL);

			EndUpdate();
		}
		#endregion
	} // class FamilyAspect
} // namespace CCServerProxies.Cache.Objects
