/*
 * Caches table-of-contents XML for each language and library set. The map key joins the language
 * with the libraries' sorted keys, the map value joins their ClientRevision values, and the text
 * itself is stored in a file named from a hash of the key. Load returns the text only while the
 * stored revision still matches. Save writes the file, records the revision and parses the XML
 * into library-to-category lists, which FindLibCategoryMap serves and ReadNode and WriteObject
 * persist. The last text loaded or saved is kept in memory to skip file reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

using CCServerProxies.Cache.Base;
using CCServerProxies.Cache.Utils;

using CCServerProxies.Content;

namespace CCServerProxies.Cache.Objects
{
	class TocCacheList : SimpleListCacheObject<string, string>
	{
		/// <summary>
		/// Maps each TOC key to library attach names and their visible category id strings; filled
		/// by BuildLibCatMapCache and ReadNode, and pruned together with the map entry in
		/// RemoveFromMap.
		/// </summary>
		private Dictionary<string, Dictionary<string, ArrayList>> m_tocLibCatMap = new Dictionary<string, Dictionary<string, ArrayList>>();
		/// <summary>
		/// Single-entry copy of the last TOC text loaded or saved, reset when its key is removed.
		/// </summary>
		private KeyValuePair<string /*Key*/, string /*Toc*/> m_tocStringCache;

		public void RemoveLibrary(string libName)
		{
			List<string> removeKeys = new List<string>();
			foreach (string key in this.Map.Keys)
			{
				// Keys end with a colon, so each library key in them sits between colons; for
				// example "en:A:B:" contains ":B:" and is removed by RemoveLibrary("B").
				if (key.Contains(":" + libName + ":"))
					removeKeys.Add(key);
			}
			foreach (string key in removeKeys)
				RemoveFromMap(key);
		}

		protected override bool RemoveFromMap(string key)
		{
			bool result = base.RemoveFromMap(key);
			result |= this.m_tocLibCatMap.Remove(key);
			if (result)
				this.IsModified = true;
			if (key == m_tocStringCache.Key)
				m_tocStringCache = new KeyValuePair<string, string>(string.Empty, string.Empty);
			try
			{
				// The TOC file is removed as well; any failure here, including a null file name,
				// is ignored.
				System.IO.File.Delete(GetXmlFileName(key));
			}
			catch
			{
			}
			return result;
		}

		#region HelperMethods

		protected string GetKeyFromLibraries(Library[] libs, string lang)
		{
			// Libraries are ordered by Key so the same set gives the same cache key whatever the
			// input order, and two libraries with the same Key make SortedList.Add throw. Example:
			// keys "B" and "A" with lang "en" give "en:A:B:".
			SortedList names = new SortedList(libs.Length);
			foreach (Library lib in libs)
				names.Add(lib.Key, lib);
			string key = "";
			foreach (Library lib in names.Values)
				key += lib.Key + ":";
			return lang + ":" + key;
		}

		protected string GetRevFromLibraries(Library[] libs)
		{
			SortedList names = new SortedList(libs.Length);
			foreach (Library lib in libs)
			{
				// Any library needing refresh makes the result null; Save then removes the entry
				// and its file instead of storing a revision.
				if (lib.IsRefreshRequired)
					return null;
				names.Add(lib.Key, lib);
			}
			string rev = "";
			// Revisions follow the same Key order as the cache key; for example revisions 3 and 7
			// give "3;7;".
			foreach (Library lib in names.Values)
				rev += lib.ClientRevision.ToString() + ";";
			return rev;
		}

		private string GetXmlFileName(string tocKey)
		{
			try
			{
				// The file name is a UInt32 taken from the key's SHA-256, which is the same in every
				// process run. Different keys can share it and so a file.
				string file = string.Format("{0}.xml", BitConverter.ToUInt32(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(tocKey)), 0).ToString());

				if (string.IsNullOrEmpty(this.SerializationFolder))
					return file;
				else
					return System.IO.Path.Combine(this.SerializationFolder, file);
			}
			catch
			{
				return null;
			}
		}
		#endregion

		public string Load(Library[] libs, string lang)
		{
			OnVisit();

			string toc = null;
			string key = GetKeyFromLibraries(libs, lang);
			string storedRev;
			if (Find(key, out storedRev))
			{
				string rev = GetRevFromLibraries(libs);
				string file = GetXmlFileName(key);
				// A stored revision that no longer matches, for example after a library's
				// ClientRevision changes, removes the entry and its file, and null is returned.
				if (storedRev == rev)
				{
					if (key == m_tocStringCache.Key)
						return m_tocStringCache.Value;
					FileStream stream = null;
					try
					{
						stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read);
						byte[] data = new byte[stream.Length];
						stream.ReadExactly(data);
						// Save writes through a UTF-8 StreamWriter, which starts the file with the
						// byte order mark, so the preamble's length is skipped before decoding.
						UTF8Encoding encoding = new UTF8Encoding(true);
						byte[] preamble = encoding.GetPreamble();
						toc = encoding.GetString(data, preamble.Length, data.Length - preamble.Length);
						m_tocStringCache = new KeyValuePair<string, string>(key, toc);
					}
					catch
					{
					}
					// Read errors are swallowed and leave toc null, so the caller sees a miss; the
					// stream is closed either way.
					if (stream != null)
						stream.Close();
				}
				else
				{
					RemoveFromMap(key);
				}
			}
			return toc;
		}

		public void Save(Library[] libs, string lang, string toc)
		{
			OnVisit();

			BeginUpdate();

			string key = GetKeyFromLibraries(libs, lang);
			string rev = GetRevFromLibraries(libs);
			// The memory copy is set first; when rev is null, RemoveFromMap below clears it again
			// because the key matches.
			m_tocStringCache = new KeyValuePair<string, string>(key, toc);

			string file = GetXmlFileName(key);
			if (rev == null)
			{
				if (File.Exists(file))
					File.Delete(file);
				RemoveFromMap(key);
			}
			else
			{
				FileStream stream = null;
				StreamWriter writer = null;
				try
				{
					string dir = System.IO.Path.GetDirectoryName(file);
					if (System.IO.Directory.Exists(dir) == false)
						System.IO.Directory.CreateDirectory(dir);
					stream = File.Create(file);
					writer = new StreamWriter(stream, Encoding.UTF8);
					writer.Write(toc);
					// The revision is recorded once the text is handed to the writer; the bytes
					// are flushed to the file when the writer is closed after the try.
					AddToMap(key, rev);
					AddListState(false);

					// If the TOC is not well-formed XML, LoadXml throws after the revision is
					// recorded, so Load still returns the text but FindLibCategoryMap returns
					// false for this key.
					BuildLibCatMapCache(key, toc);
				}
				catch
				{
				}
				if (writer != null)
					writer.Close();
				if (stream != null)
					stream.Close();
			}

			EndUpdate();
		}

		public bool FindLibCategoryMap(Library[] libs, string lang, out string[] libNames, out ArrayList[] arrCatIds)
		{
			OnVisit();

			libNames = null;
			arrCatIds = null;

			string key = GetKeyFromLibraries(libs, lang);
			string storedRev;
			Dictionary<string, ArrayList> libCatMap;
			if (Find(key, out storedRev) == true
				&& GetRevFromLibraries(libs) == storedRev
				&& this.m_tocLibCatMap.TryGetValue(key, out libCatMap) == true)
			{
				libNames = new string[libCatMap.Count];
				arrCatIds = new ArrayList[libCatMap.Count];
				int li = 0;
				foreach (KeyValuePair<string, ArrayList> kvp in libCatMap)
				{
					libNames[li] = kvp.Key;
					// Each list is cloned so callers can change what they get without touching the
					// cache; libNames and arrCatIds line up index for index.
					arrCatIds[li] = (ArrayList)kvp.Value.Clone();
					li++;
				}
				return true;
			}
			else
				return false;
		}

		private void BuildLibCatMapCache(string key, string toc)
		{
			Dictionary<string, ArrayList> libCatMap = new Dictionary<string, ArrayList>();

			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(toc);

			Dictionary<string, string> libIdNameMap = new Dictionary<string, string>();
			foreach (XmlNode xmlNode in xmlDoc.SelectNodes("/TableOfContents/Libraries/Library"))
			{
				XmlElement elmt = (XmlElement)xmlNode;
				string libAttachName = elmt.GetAttribute("AttachName");
				string libId = elmt.GetAttribute("InternalName");
				libIdNameMap.Add(libId, libAttachName);
			}
			foreach (XmlNode xmlNode in xmlDoc.SelectNodes("/TableOfContents/Categories//Category"))
			{
				XmlElement elmt = (XmlElement)xmlNode;
				// Categories at any depth under Categories count only when Hidden is exactly
				// "false"; a missing attribute does not match, and categories whose Library id is
				// not listed are skipped.
				if (elmt.GetAttribute("Hidden") == "false")
				{
					string libId = elmt.GetAttribute("Library");
					string libAttachName;
					if (libIdNameMap.TryGetValue(libId, out libAttachName))
					{
						string catId = elmt.GetAttribute("InternalName");
						ArrayList catIds;
						if (libCatMap.TryGetValue(libAttachName, out catIds) == false)
						{
							catIds = new ArrayList();
							libCatMap.Add(libAttachName, catIds);
						}
						catIds.Add(catId);
					}
				}
			}
			BeginUpdate();
			this.m_tocLibCatMap[key] = libCatMap;
			this.IsModified = true;
			EndUpdate();
		}

		protected override void ReadNode(CacheXmlReader reader)
		{
			if (reader.Name == "LibCatMap")
			{
				reader.ReadStartElement();
				while (reader.IsStartElement("Item"))
				{
					string key = reader.GetAttribute("Key");
					reader.ReadStartElement();

					Dictionary<string, ArrayList> libCatMap = new Dictionary<string, ArrayList>();

					while (reader.IsStartElement("Library"))
					{
						string libName = reader.GetAttribute("Name");
						int catCount = int.Parse(reader.GetAttribute("Count"));
						reader.ReadStartElement();
						ArrayList catIds = new ArrayList(catCount);
						while (reader.IsStartElement("Category"))
						{
							catIds.Add(reader.GetAttribute("Id"));
							// Category elements are written empty, so a single Read moves past
							// each one.
							reader.Read();
						}
						reader.ReadEndElement();

						libCatMap.Add(libName, catIds);
					}
					reader.ReadEndElement();

					this.m_tocLibCatMap.Add(key, libCatMap);
				}
				reader.ReadEndElement();
			}
			else
			{
				base.ReadNode(reader);
			}
		}

		protected override void WriteObject(CacheXmlWriter writer)
		{
			base.WriteObject(writer);

			writer.WriteStartElement("LibCatMap");
			foreach (KeyValuePair<string, Dictionary<string, ArrayList>> kvpItem in this.m_tocLibCatMap)
			{
				writer.WriteStartElement("Item");
				writer.WriteAttributeString("Key", kvpItem.Key);
				foreach (KeyValuePair<string, ArrayList> kvpLibrary in kvpItem.Value)
				{
					writer.WriteStartElement("Library");
					writer.WriteAttributeString("Name", kvpLibrary.Key);
					writer.WriteAttributeString("Count", kvpLibrary.Value.Count.ToString());
					foreach (string catId in kvpLibrary.Value)
					{
						writer.WriteStartElement("Category");
						writer.WriteAttributeString("Id", catId);
						writer.WriteEndElement();
					}
					// Library and Item elements end with full end tags, which gives ReadNode's
					// ReadEndElement a closing tag to consume even when they have no children.
					writer.WriteFullEndElement();
				}
				writer.WriteFullEndElement();
			}
			writer.WriteFullEndElement();
		}

	}
}
