using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

using CCServerProxies.Cache;
using CCServerProxies.Cache.Objects;
using CCServerProxies.Cache.Utils;
using CCServerProxies.Performance;
using CCServerProxies.Security;

using CCServerProxies.KnowledgeLibrary;
using CCServerProxies.Content;

namespace CCServerProxies.Content
{
	//Summary
	// Mimik for ServerLib APIs
	//
	public class ContentServiceMethods
	{
		/// <summary>
		/// Tracing is read once from INVENTOR_TRACESERVER when the class is first used; only the
		/// exact value "1" turns it on, so changing the variable later has no effect in a running
		/// process.
		/// </summary>
		private static volatile bool bTrace = System.Environment.GetEnvironmentVariable("INVENTOR_TRACESERVER") == "1"? true : false;
		/// <summary>
		/// Shared numbering for the trace files. An input dump and its matching output dump use the
		/// same number, and only an output dump advances it. Example: Input1.xml, Output1.xml,
		/// Input2.xml.
		/// </summary>
		private static volatile int dumpCounter = 1;
		/// <summary>
		/// The dump folder is fixed at class load from TMP plus the date, so a process running past
		/// midnight keeps writing into the first day's folder. If TMP is unset, the path starts
		/// with "\TraceServer\" and is resolved against the current drive root.
		/// </summary>
		private static volatile string dumpPath = (Environment.GetEnvironmentVariable("TMP") + @"\TraceServer\" + DateTime.Now.Year + "_" + DateTime.Now.Month + "_" + DateTime.Now.Day).Replace('\\', Path.DirectorySeparatorChar);

		/// <summary>
		/// Picks the backend for each call. A context with AccessOption None goes to the desktop
		/// provider, and every other option goes to the remote provider. Nothing is cached here, so
		/// each call asks the factory again.
		/// </summary>
		internal static Interface ProviderInterface(SecurityContext secCtxt)
		{
			if (secCtxt.AccessOption == SecurityContext.AccessOptionEnum.None)
				return Desktop.ContentProvider.Factory(secCtxt);
			return Remote.ContentProvider.Factory();
		}

		//Summary
		// Delete a family aspect from the library.
		// Delete operations are always performed on family aspect revisions.
		// The updated family is returned from this call.
		public static Family DeleteFamilyAspect(SecurityContext secCtxt, string libName, System.Guid familyID, System.Guid revisionID, string aspectID, string index)
		{
			//Trace start
			if (bTrace)
			{
				//Dump input XML
				XmlElement mainNode = null;
				XmlDocument xmlDoc = GetXmlDoc("DeleteFamilyAspect", out mainNode, true);
				SerializeParam(mainNode, "libName", libName);
				SerializeParam(mainNode, "familyID", familyID.ToString());
				SerializeParam(mainNode, "revisionID", revisionID.ToString());
				SerializeParam(mainNode, "aspectID", aspectID);
				SerializeParam(mainNode, "index", index);
				DumpXML(xmlDoc, true);
			}

			using (Log log = new Log("ContentServiceMethods::DeleteFamilyAspect", libName + familyID.ToString()))
			{
				//Execute function
				DateTime timeStart = DateTime.Now;
				Family rc = ProviderInterface(secCtxt).DeleteFamilyAspect(secCtxt, libName, familyID, revisionID, aspectID, index);
				DateTime timeEnd = DateTime.Now;

				//Invalidate cache.
				CacheManager.InvalidateLibrary(secCtxt, libName);

				//Trace return values
				if (bTrace)
				{
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("DeleteFamilyAspect", out mainNode, false);
					TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
					SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Family));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, rc);
					writer.Close();
					stringWriter.Close();
					XmlDocument returnDoc = new XmlDocument();
					returnDoc.LoadXml(stringWriter.ToString());

					SerializeComplexParam(mainNode, returnDoc);
					DumpXML(xmlDoc, false);
				}

				//Return
				return rc;
			}
		}
		//Summary
		// Update complete
		public static void CompleteUpdate(SecurityContext secCtxt, string libName)
		{
			DateTime timeStart = DateTime.Now;
			ProviderInterface(secCtxt).CompleteUpdate(secCtxt, libName);
			DateTime timeEnd = DateTime.Now;

			if (bTrace)
			{
				XmlElement mainNode = null;
				XmlDocument xmlDoc = GetXmlDoc("CompleteUpdate", out mainNode, true);

				SerializeParam(mainNode, "libName", libName);
				DumpXML(xmlDoc, true);
				DumpOutputXMLWithTimeOnly("CompleteUpdate", timeStart, timeEnd);
			}
		}

		public static bool HasAddFamilyAspectMethod(SecurityContext secCtxt)
		{
			return true;
		}

		public static Guid GetLibraryId(SecurityContext secCtxt, string libName)
		{
			using (Log log = new Log("ContentServiceMethods::GetLibraryId", libName))
			{
				//Check cache
				Library library;
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						//Check for revision flag.
						if (CacheManager.CheckLibraryRevision(secCtxt, library) == null)
						{
							//We check this because we only need the ID. For other functions we wouldn't want to cache empty data
							return Guid.Empty;
						}

						//Get id from object.
						LibraryInfo rc;
						if (library.ToClient(out rc) == true)
						{
							//We have the ID at this point.
							return rc.LibraryId;
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				//Get id from remote server
				DateTime timeStart = DateTime.Now;
				// The remote result is not cached, because no library entry is created from just
				// an ID.
				Guid result = ProviderInterface(secCtxt).GetLibraryId(secCtxt, libName);
				DateTime timeEnd = DateTime.Now;

				//Not going to worry about updating cache because we don't have the name (this is a very small cost)


				//Trace return values
				if (bTrace)
				{
					//Dump input XML
					{
						//Dump XML
						XmlElement mainNode = null;
						XmlDocument xmlDoc = GetXmlDoc("GetLibraryId", out mainNode, true);
						SerializeParam(mainNode, "libName", libName);
						DumpXML(xmlDoc, true);
					}

					//Dump return values XML
					{
						XmlElement mainNode = null;
						XmlDocument xmlDoc = GetXmlDoc("GetLibraryId", out mainNode, false);

						TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
						SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());
						SerializeParam(mainNode, "LibraryId", result.ToString());
						DumpXML(xmlDoc, false);
					}
				}

				return result;
			}
		}

		//Summary
		// Return information stored in the library object.
		public static LibraryInfo GetLibraryInfo(SecurityContext secCtxt, string libName)
		{
			using (Log log = new Log("ContentServiceMethods::GetLibraryInfo", libName))
			{
				//Check cache
				Library library;
				LibraryInfo result;
				CacheUpdateTicket updateTicket = null;
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						//Check for revision flag.
						updateTicket = CacheManager.CheckLibraryRevision(secCtxt, library);
						// A null ticket makes the method return null rather than stale data.
						if (updateTicket == null)
						{
							//We want to return null here. The library ID is only valid after AddLibrary.
							//This is the only method which can cache the object, and then we can 
							//use this to clear cache also.
							return null;
						}

						//Retrieve from cache.
						if (library.ToClient(out result) == true)
						{
							//Update catalogs isn't reported here so can't use it as feedback at all
							try
							{
								//We have the result at this point. However we need to get the ReadOnly flag.
								result.ReadOnly = ProviderInterface(secCtxt).GetReadOnly(libName);

								//Return what we've go so far.
								return result;
							}
							catch (NotSupportedException)
							{
								//Ignore error, cache is still valid. 
								//Just can't query the latest value.
							}
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				try
				{
					//Retrieve from remote server
					DateTime timeStart = DateTime.Now;
					result = ProviderInterface(secCtxt).GetLibraryInfo(secCtxt, libName);
					DateTime timeEnd = DateTime.Now;

					//Update cache
					LibraryList libraryList;
					if (result != null && CacheManager.GetLibraryList(secCtxt, out libraryList) == true)
					{
						try
						{
							//Update. We don't want to add new entries, we're only refreshing the data for stuff that's already cached.
							library = libraryList.Find(Library.GetKeyFromClient(libName));
							if (library != null)
							{
								//Make sure that our revision has not already been updated.
								if (CacheManager.IsLibraryRevisionValid(updateTicket, library) == true)
								{
									library.FromClient(result);
								}
							}
						}
						finally
						{
							CacheManager.ReleaseLibraryList(libraryList);
						}
					}

					//Trace return values
					if (bTrace)
					{
						//Dump input XML
						{
							//Dump XML
							XmlElement mainNode = null;
							XmlDocument xmlDoc = GetXmlDoc("GetLibraryInfo", out mainNode, true);
							SerializeParam(mainNode, "libName", libName);
							DumpXML(xmlDoc, true);
						}

						//Dump return values XML
						{
							XmlElement mainNode = null;
							XmlDocument xmlDoc = GetXmlDoc("GetLibraryInfo", out mainNode, false);

							TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
							SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

							XmlSerializer serializer = new XmlSerializer(typeof(LibraryInfo));
							StringWriter stringWriter = new StringWriter();
							XmlWriterSettings settings = new XmlWriterSettings();
							settings.OmitXmlDeclaration = true;
							XmlWriter writer = XmlWriter.Create(stringWriter, settings);
							serializer.Serialize(writer, result);
							writer.Close();
							stringWriter.Close();
							XmlDocument returnDoc = new XmlDocument();
							returnDoc.LoadXml(stringWriter.ToString());

							SerializeComplexParam(mainNode, returnDoc);
							DumpXML(xmlDoc, false);
						}
					}

					//Return 
					return result;
				}
				catch
				{
					return null;
				}
			}
		}

		//Summary
		// Return information stored in the library object.
		public static LibraryInfo UpdateLibraryInfo(SecurityContext secCtxt, string libName, LibraryInfo libInfo)
		{
			//Trace start
			if (bTrace)
			{
				//Dump input XML
				XmlElement mainNode = null;
				XmlDocument xmlDoc = GetXmlDoc("UpdateLibraryInfo", out mainNode, true);

				XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(LibraryInfo));
				StringWriter stringWriter = new StringWriter();
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.OmitXmlDeclaration = true;
				XmlWriter writer = XmlWriter.Create(stringWriter, settings);
				serializer.Serialize(writer, libInfo);
				writer.Close();
				stringWriter.Close();
				XmlDocument inputDoc = new XmlDocument();
				inputDoc.LoadXml(stringWriter.ToString());

				SerializeParam(mainNode, "libName", libName);
				SerializeComplexParam(mainNode, inputDoc);

				DumpXML(xmlDoc, true);
			}

			using (Log log = new Log("ContentServiceMethods::UpdateLibraryInfo", libName))
			{
				//Execute function
				DateTime timeStart = DateTime.Now;
				LibraryInfo rc = ProviderInterface(secCtxt).UpdateLibraryInfo(secCtxt, libName, libInfo);
				DateTime timeEnd = DateTime.Now;

				//Update cache
				LibraryList libraryList;
				// The list entry is created when it is missing, and filled from the provider's
				// reply rc when there is one.
				if (rc != null && CacheManager.GetLibraryList(secCtxt, out libraryList) == true)
				{
					try
					{
						string key = Library.GetKeyFromClient(libName);
						Library library = libraryList.Find(key);

						libraryList.BeginUpdate();
						if (library == null)
						{
							library = libraryList.CreateObject(key);
							libraryList.Add(library);
						}
						library.FromClient(rc);
						libraryList.EndUpdate();
					}
					finally
					{
						CacheManager.ReleaseLibraryList(libraryList);
					}
				}

				//Trace return values
				if (bTrace)
				{
					//Dump XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("UpdateLibraryInfo", out mainNode, false);

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(LibraryInfo));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, rc);
					writer.Close();
					stringWriter.Close();
					XmlDocument returnDoc = new XmlDocument();
					returnDoc.LoadXml(stringWriter.ToString());

					TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
					SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());
					SerializeComplexParam(mainNode, returnDoc);
					DumpXML(xmlDoc, false);
				}

				//Return
				return rc;
			}
		}

		//Summary
		// Publish the package to the repository.
		public static void PublishPackage(SecurityContext secCtxt, string libName, string strLanguage, Package pack)
		{
		  PublishPackage(secCtxt, libName, strLanguage, -1, Guid.Empty, Guid.Empty, pack);
		}

		public static void PublishPackage(SecurityContext secCtxt, string libName, string strLanguage, Package pack, bool bUpdate)
		{
		  PublishPackage(secCtxt, libName, strLanguage, -1, Guid.Empty, Guid.Empty, pack, bUpdate);
		}

		public static void PublishPackage(SecurityContext secCtxt, string libName, string strLanguage, long srcLibId, Guid srcFamId, Guid srcRevId, Package pack)
		{
			using (Log log = new Log("ContentServiceMethods::PublishPackage", libName))
			{
				// The first package object's id decides the path: a non-empty version means
				// update, and Guid.Empty means add. Because GetObjectVersion returns Guid.Empty on
				// any error, a failed version lookup also leads to an add.
				Guid idObject = new Guid(pack.@object[0].objectid);
				Guid currentVersion = GetObjectVersion(secCtxt, libName, idObject, CacheUtil.LIBRARY_URI, CacheUtil.FAMILY_TYPE);
				bool bUpdate = (currentVersion != Guid.Empty);

				PublishPackage(secCtxt, libName, strLanguage, srcLibId, srcFamId, srcRevId, pack, bUpdate);
			}
		}

		public static void PublishPackage(SecurityContext secCtxt, string libName, string strLanguage, long srcLibId, Guid srcFamId, Guid srcRevId, Package pack, bool bUpdate)
		{
		  PublishPackage(secCtxt, libName, strLanguage, srcLibId, srcFamId, srcRevId, pack, bUpdate, true);
		}

		public static void PublishPackage(SecurityContext secCtxt, string libName, string strLanguage, long srcLibId, Guid srcFamId, Guid srcRevId, Package pack, bool bUpdate, bool srcActive)
		{
			using (Log log = new Log("ContentServiceMethods::PublishPackage", libName))
			{
				//Extract the package
				Guid moniker, revisionId;
				FamilyAspect[] aspects;
				byte[][] aspectBlobs;
				Conversion.PackageToFamilyAspects(pack, out moniker, out revisionId, out aspects, out aspectBlobs);

				Interface iface = ProviderInterface(secCtxt);

				if (bUpdate == true)
				{
					// These Log objects are disposed by hand, not in a using block, so if the
					// provider throws they are never disposed.
					Log updateLog = new Log("server::UpdateFamily", "");
					if (bTrace)
					{
						DateTime start = DateTime.Now;
						iface.UpdateFamily(secCtxt, libName, strLanguage, moniker, revisionId, aspects, aspectBlobs);
						DateTime end = DateTime.Now;

						//Input
						XmlElement mainNode = null;
						XmlDocument xmlDoc = GetXmlDoc("UpdateFamily", out mainNode, true);
						SerializeParam(mainNode, "libName", libName);
						SerializeParam(mainNode, "strLanguage", strLanguage);
						SerializeParam(mainNode, "id", moniker.ToString());
						SerializeParam(mainNode, "revId", revisionId.ToString());

						FamilyAspectsSerialize tempData = new FamilyAspectsSerialize();
						tempData.aspects = aspects;
						tempData.datas = aspectBlobs;

						XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(FamilyAspectsSerialize));
						StringWriter stringWriter = new StringWriter();
						XmlWriterSettings settings = new XmlWriterSettings();
						settings.OmitXmlDeclaration = true;
						XmlWriter writer = XmlWriter.Create(stringWriter, settings);
						serializer.Serialize(writer, tempData);
						writer.Close();
						stringWriter.Close();
						XmlDocument tempDoc = new XmlDocument();
						tempDoc.LoadXml(stringWriter.ToString());
						SerializeComplexParam(mainNode, tempDoc);
						DumpXML(xmlDoc, true);

						DumpOutputXMLWithTimeOnly("UpdateFamily", start, end);
					}
					else
					{
						//Main
						iface.UpdateFamily(secCtxt, libName, strLanguage, moniker, revisionId, aspects, aspectBlobs);
					}
					updateLog.Dispose();
				}
				else
				{
					Log addLog = new Log("server::AddFamily", "");
					if (bTrace)
					{
						DateTime start = DateTime.Now;
						iface.AddFamily(secCtxt, libName, strLanguage, moniker, srcLibId, srcFamId, srcRevId, srcActive, aspects, aspectBlobs);
						DateTime end = DateTime.Now;

						//Input
						XmlElement mainNode = null;
						XmlDocument xmlDoc = GetXmlDoc("AddFamily", out mainNode, true);

						AddFamilySerialize tempData = new AddFamilySerialize();
						tempData.libName = libName;
						tempData.lang = strLanguage;
						tempData.moniker = moniker;
						tempData.srcMoniker = srcFamId;
						tempData.srcRevisionId = srcRevId;
						tempData.srcLibraryId = srcLibId;
						tempData.srcActive = srcActive;
						tempData.aspects = aspects;
						tempData.aspectBlobs = aspectBlobs;

						XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(AddFamilySerialize));
						StringWriter stringWriter = new StringWriter();
						XmlWriterSettings settings = new XmlWriterSettings();
						settings.OmitXmlDeclaration = true;
						XmlWriter writer = XmlWriter.Create(stringWriter, settings);
						serializer.Serialize(writer, tempData);
						writer.Close();
						stringWriter.Close();
						XmlDocument tempDoc = new XmlDocument();
						tempDoc.LoadXml(stringWriter.ToString());
						SerializeComplexParam(mainNode, tempDoc);
						DumpXML(xmlDoc, true);

						DumpOutputXMLWithTimeOnly("AddFamily", start, end);
					}
					else
					{
						//Main
						iface.AddFamily(secCtxt, libName, strLanguage, moniker, srcLibId, srcFamId, srcRevId, srcActive, aspects, aspectBlobs);
					}
					addLog.Dispose();
				}

				//Invalidate cache.
				CacheManager.InvalidateLibrary(secCtxt, libName);
				iface.InvalidateCache(secCtxt);
			}
		}

		//Summary
		// Add or Update the given family in the repository.
		public static void AddFamilyFromLibrary(SecurityContext secCtxt, string libName, string strLang, Guid FamId, Guid srcLibId, Guid srcFamId, Guid srcFamRevId, Package pack, bool srcActive)
		{
			//Extract the package
			Guid moniker, revisionId;
			FamilyAspect[] aspects;
			byte[][] aspectBlobs;
			Conversion.PackageToFamilyAspects(pack, out moniker, out revisionId, out aspects, out aspectBlobs);

			AddFamilyFromLibrary(secCtxt, libName, strLang, FamId, srcLibId, srcFamId, srcFamRevId, srcActive, aspects, aspectBlobs);
		}

		public static void AddFamilyFromLibrary(SecurityContext secCtxt, string libName, string lang, Guid moniker, Guid srcLibraryMoniker, Guid srcMoniker, Guid srcRevisionId, bool srcActive, FamilyAspect[] aspects, byte[][] aspectBlobs)
		{
			using (Log log = new Log("ContentServiceMethods::AddFamilyFromLibrary", libName + moniker.ToString()))
			{
				//Main - no cache needed. Not needed to update published libraries.
				DateTime timeStart = DateTime.Now;
				ProviderInterface(secCtxt).AddFamilyFromLibrary(secCtxt, libName, lang, moniker, srcLibraryMoniker, srcMoniker, srcRevisionId, srcActive, aspects, aspectBlobs);
				DateTime timeEnd = DateTime.Now;

				//Invalidate cache.
				CacheManager.InvalidateLibrary(secCtxt, libName);

				//Trace return values
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("AddFamilyFromLibrary", out mainNode, true);

					AddFamilySerialize tempData = new AddFamilySerialize();
					tempData.libName = libName;
					tempData.lang = lang;
					tempData.moniker = moniker;
					tempData.srcMoniker = srcMoniker;
					tempData.srcRevisionId = srcRevisionId;
					tempData.srcLibraryMoniker = srcLibraryMoniker;
					tempData.srcActive = srcActive;
					tempData.aspects = aspects;
					tempData.aspectBlobs = aspectBlobs;

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(AddFamilySerialize));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, tempData);
					writer.Close();
					stringWriter.Close();
					XmlDocument tempDoc = new XmlDocument();
					tempDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, tempDoc);
					DumpXML(xmlDoc, true);

					DumpOutputXMLWithTimeOnly("AddFamilyFromLibrary", timeStart, timeEnd);
				}
			}
		}

		public static void AddFamily(SecurityContext secCtxt, string libName, string lang, Guid moniker, long srcLibraryId, Guid srcMoniker, Guid srcRevisionId, bool srcActive, FamilyAspect[] aspects, byte[][] aspectBlobs)
		{
			using (Log log = new Log("ContentServiceMethods::AddFamily", libName + moniker.ToString()))
			{
				//Main
				DateTime timeStart = DateTime.Now;
				ProviderInterface(secCtxt).AddFamily(secCtxt, libName, lang, moniker, srcLibraryId, srcMoniker, srcRevisionId, srcActive, aspects, aspectBlobs);
				DateTime timeEnd = DateTime.Now;

				//Invalidate cache.
				CacheManager.InvalidateLibrary(secCtxt, libName);

				//Trace return values
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("AddFamily", out mainNode, true);

					AddFamilySerialize tempData = new AddFamilySerialize();
					tempData.libName = libName;
					tempData.lang = lang;
					tempData.moniker = moniker;
					tempData.srcMoniker = srcMoniker;
					tempData.srcRevisionId = srcRevisionId;
					tempData.srcActive = srcActive;
					tempData.aspects = aspects;
					tempData.aspectBlobs = aspectBlobs;

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(AddFamilySerialize));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, tempData);
					writer.Close();
					stringWriter.Close();
					XmlDocument tempDoc = new XmlDocument();
					tempDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, tempDoc);
					DumpXML(xmlDoc, true);

					DumpOutputXMLWithTimeOnly("AddFamily", timeStart, timeEnd);
				}
			}
		}

		public class AddFamilySerialize
		{
			public string libName;
			public string lang;
			public Guid moniker;
			public Guid srcMoniker;
			public Guid srcRevisionId;
			public Guid srcLibraryMoniker;
			public long srcLibraryId;
			public bool srcActive;
			public FamilyAspect[] aspects;
			public byte[][] aspectBlobs;
		}

		public class FamilyAspectsSerialize
		{
			public FamilyAspect[] aspects;
			public byte[][] datas;
		}

		//Summary
		// Adds an aspect to the given family, overwriting any existing aspect with the same name and index.
		public static void AddFamilyAspect(SecurityContext secCtxt, string libName, Guid internalName, Guid revisionId, string aspect, string index, string format, byte[] data)
		{
			using (Log log = new Log("ContentServiceMethods::AddFamilyAspect", libName + internalName.ToString()))
			{
				//Main
				DateTime timeStart = DateTime.Now;
				ProviderInterface(secCtxt).AddFamilyAspect(secCtxt, libName, internalName, revisionId, aspect, index, format, data);
				DateTime timeEnd = DateTime.Now;

				//Invalidate cache.
				CacheManager.InvalidateLibrary(secCtxt, libName);

				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("AddFamilyAspect", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);
					SerializeParam(mainNode, "internalName", internalName.ToString());
					SerializeParam(mainNode, "revisionId", revisionId.ToString());
					SerializeParam(mainNode, "aspect", aspect);
					SerializeParam(mainNode, "index", index);
					SerializeParam(mainNode, "format", format);

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(byte[]));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, data);
					writer.Close();
					stringWriter.Close();
					XmlDocument returnDoc = new XmlDocument();
					returnDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, returnDoc);

					DumpXML(xmlDoc, true);
					DumpOutputXMLWithTimeOnly("AddFamilyAspect", timeStart, timeEnd);
				}
			}
		}

		//Summary
		// Compute the version for a given metadata object
		// Called when the Miniserver Loads a datastore.
		public static Guid GetObjectVersion(SecurityContext secCtxt, string libName, Guid idObject, string strTypeNamespace, string strType)
		{
			using (Log log = new Log("ContentServiceMethods::GetObjectVersion", libName + idObject.ToString()))
			{
				try
				{
					//Main
					DateTime timeStart = DateTime.Now;
					Guid rc = ProviderInterface(secCtxt).GetObjectVersion(secCtxt, libName, idObject, strTypeNamespace, strType);
					DateTime timeEnd = DateTime.Now;

					//Trace return values
					if (bTrace)
					{
						//Dump input XML
						XmlElement mainNode = null;
						XmlDocument xmlDoc = GetXmlDoc("GetObjectVersion", out mainNode, true);
						SerializeParam(mainNode, "libName", libName);
						SerializeParam(mainNode, "idObject", idObject.ToString());
						SerializeParam(mainNode, "strTypeNamespace", strTypeNamespace);
						SerializeParam(mainNode, "strType", strType);
						DumpXML(xmlDoc, true);

						//Dump return values XML
						XmlDocument xmlDoc1 = GetXmlDoc("GetObjectVersion", out mainNode, false);

						TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
						SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

						SerializeParam(mainNode, "ObjectVersion", rc.ToString());
						DumpXML(xmlDoc1, false);
					}

					return rc;

				}
				catch (Exception)
				{
					return Guid.Empty;
				}
			}
		}

		//Summary
		// Retrieve data for a given metadata object
		// The optional request parameters exclude data which is not requested.
		public static Package GetObjectData(SecurityContext secCtxt, string libName, Guid idObject, string strTypeNamespace, string strType, string strDataNamespace, string strAspect, string strIndex)
		{
			using (Log log = new Log("ContentServiceMethods::GetObjectData", ""))
			{
				//Main
				byte[] data;
				FamilyAspect aspect = GetFamilyAspect(secCtxt, libName, idObject, strAspect, strIndex, out data);

				if (aspect != null)
				{
					//Do we have the revision id for this data in cache?
					Guid revisionId = System.Guid.Empty;

					Library library;
					if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
					{
						try
						{
							// Only a cached family that needs no refresh provides the revision id.
							// Otherwise the version is read from the provider, which returns
							// Guid.Empty on failure.
							Cache.Objects.Family family = library.Families.Find(Cache.Objects.Family.GetKeyFromClient(idObject));
							if (family != null && !family.IsRefreshRequired)
							{
								//Valid cached entry. Get revision id.
								revisionId = family.RevisionId;
							}
						}
						finally
						{
							CacheManager.ReleaseLibrary(library);
						}
					}

					//We need this for package creation.
					if (revisionId == Guid.Empty)
					{
						//It's not, so we have to get this from the server.
						revisionId = GetObjectVersion(secCtxt, libName, idObject, strTypeNamespace, strType);
					}

					//Package conversion
					Package tmpPackage = Conversion.GetNewPackage(idObject, revisionId, strTypeNamespace, strType);
					Conversion.AddFamilyAspectsToPackage(tmpPackage, new FamilyAspect[1] { aspect }, strDataNamespace, new byte[1][] { data });
					return tmpPackage;
				}
				return null;
			}
		}

		//Summary
		// Retrieve string data for a given aspect index from the library.
		// This will first retrieve the data BLOB then convert it to a string.
		private static string ConvertByteArrayToString(byte[] buf)
		{
			// Loads the blob as XML and rewrites or adds the declaration so it names UTF-16, to
			// match the .NET string that is returned. Any parse failure gives an empty string. A
			// null buffer throws before the try block, and GetStringsByIndex catches that.
			MemoryStream memStream = new MemoryStream(buf);

			//Following code is added for changing the preamble of the XmlDocument
			XmlReader xmlr = XmlReader.Create(memStream);
			string stringData = string.Empty;

			try
			{
				XmlDocument xDoc = new XmlDocument();
				xDoc.Load(xmlr);
				XmlNode objNodeDeclaration;
				objNodeDeclaration = xDoc.FirstChild;
				if (objNodeDeclaration != null)
				{
					string encoding = Encoding.Unicode.BodyName;
					if (objNodeDeclaration.NodeType == XmlNodeType.XmlDeclaration)
						((XmlDeclaration)objNodeDeclaration).Encoding = encoding;
					else
						xDoc.InsertBefore(xDoc.CreateXmlDeclaration("1.0", encoding, null), xDoc.DocumentElement);
				}
				stringData = xDoc.OuterXml;
			}
			catch (Exception)
			{
			}
			finally
			{
				memStream.Close();
				xmlr.Close();
			}

			return stringData;
		}
		public static string GetStringsByIndex(SecurityContext secCtxt, string libName, Guid idObject, string strAspect, string strIndex)
		{
			using (Log log = new Log("ContentServiceMethods::GetStringsByIndex", "Aspect:" + strAspect + " ; Index:" + strIndex))
			{
				//Main
				byte[] data;
				string result = string.Empty;

				try
				{
					// The aspect metadata is ignored. Only the data blob is converted, and a
					// missing aspect leaves data null.
					GetFamilyAspect(secCtxt, libName, idObject, strAspect, strIndex, out data);
					result = ConvertByteArrayToString(data);
				}
				catch (Exception)
				{
					log.WriteException();
				}
				return result;
			}
		}

		//Summary
		// Get a list of all aspects that the data has.
		public static string[] GetObjectDataAspects(SecurityContext secCtxt, string libName, Guid idObject, string strTypeNamespace, string strTypeName, string strDataNamespace)
		{
			using (Log log = new Log("ContentServiceMethods::GetObjectDataAspects", libName + idObject.ToString()))
			{
				//Check cache
				string[] rcAspect = null;
				Cache.Objects.Family family;
				Library library;
				CacheUpdateTicket updateTicket = null;
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						updateTicket = CacheManager.CheckFamilyRevision(secCtxt, library, idObject, out family);
						if (updateTicket == null)
						{
							//The empty array should only be returned when we succeed remotely, but
							//that maintains the structure of this code as-is from before, and it's simpler.
							return new string[0];
						}

						//Something went wrong here? We have to have family data.
						if (family != null && family.FamilyAspects.AspectIndexList.ToClientAspectNames(out rcAspect, true) == true)
						{
							return rcAspect;
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				rcAspect = ProviderInterface(secCtxt).GetFamilyAspectNamesByMoniker(secCtxt, libName, idObject, strTypeNamespace, strTypeName, strDataNamespace);

				// The cache is refreshed only with a non-empty reply and only if the family
				// revision still matches the ticket from before the fetch. When the cache was not
				// read, the ticket is null and this validity check decides. The library is
				// released whether or not the check passes.
				if (rcAspect.Length != 0 && CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						if (CacheManager.IsFamilyRevisionValid(idObject, library, updateTicket, out family) == true)
						{
							family = library.Families.Find(Cache.Objects.Family.GetKeyFromClient(idObject));
							family.FamilyAspects.AspectIndexList.FromClientAspectNames(rcAspect, true);
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				return rcAspect;
			}
		}

		//Summary
		// Get a list of all possible indexes for a particular aspect
		public static string[] GetObjectDataIndexes(SecurityContext secCtxt, string libName, Guid idObject, string strTypeNamespace, string strTypeName, string strDataNamespace, string strDataAspect)
		{
			using (Log log = new Log("ContentServiceMethods::GetObjectDataIndexes", libName + idObject.ToString()))
			{
				//Check cache
				string[] rcAspect = null;
				Cache.Objects.Family family;
				Library library;
				CacheUpdateTicket updateTicket = null;
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						updateTicket = CacheManager.CheckFamilyRevision(secCtxt, library, idObject, out family);
						if (updateTicket == null)
						{
							//The empty array should only be returned when we succeed remotely, but
							//that maintains the structure of this code as-is from before, and it's simpler.
							return new string[0];
						}

						//Something went wrong here? We have to have family data.
						if (family != null && family.FamilyAspects.AspectIndexList.ToClientAspectNameIndexes(strDataAspect, out rcAspect) == true)
						{
							return rcAspect;
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				DateTime timeStart = DateTime.Now;
				rcAspect = ProviderInterface(secCtxt).GetFamilyAspectIndexNamesByMoniker(secCtxt, libName, idObject, strTypeNamespace, strTypeName, strDataNamespace, strDataAspect);
				DateTime timeEnd = DateTime.Now;

				// Stores the fetched index names under this aspect only when the family revision
				// still matches the earlier ticket. An empty reply is never cached.
				if (rcAspect.Length != 0 && CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						if (CacheManager.IsFamilyRevisionValid(idObject, library, updateTicket, out family) == true)
						{
							family.FamilyAspects.AspectIndexList.FromClientAspectNameIndexes(strDataAspect, rcAspect);
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				//Trace
				if (bTrace)
				{
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("GetFamilyAspectIndexNamesByMoniker", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);
					SerializeParam(mainNode, "idObject", idObject.ToString());
					SerializeParam(mainNode, "strTypeNamespace", strTypeNamespace);
					SerializeParam(mainNode, "strTypeName", strTypeName);
					SerializeParam(mainNode, "strDataNamespace", strDataNamespace);
					SerializeParam(mainNode, "strDataAspect", strDataAspect);
					DumpXML(xmlDoc, true);

					XmlDocument xmlDoc1 = GetXmlDoc("GetFamilyAspectIndexNamesByMoniker", out mainNode, false);

					TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
					SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(String[]));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, rcAspect);
					writer.Close();
					stringWriter.Close();
					XmlDocument returnDoc = new XmlDocument();
					returnDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, returnDoc);
					DumpXML(xmlDoc1, false);
				}

				return rcAspect;
			}
		}

		//Summary
		// Get a Package containing all data aspects
		public static Package GetAllObjectData(SecurityContext secCtxt, string libName, Guid idObject, string strTypeNamespace, string strTypeName, string[][] indexFilter)
		{
			using (Log log = new Log("ContentServiceMethods::GetAllObjectData", ""))
			{
				//Main
				byte[][] data;
				FamilyAspect[] aspect = GetAllFamilyAspects(secCtxt, libName, idObject, out data);
				Guid revisionId = GetObjectVersion(secCtxt, libName, idObject, strTypeNamespace, strTypeName);

				//Conversion
				Package package = Conversion.GetNewPackage(idObject, revisionId, strTypeNamespace, strTypeName);
				Conversion.AddFamilyAspectsToPackage(package, aspect, strTypeNamespace, data);
				return package;
			}
		}

		//Summary
		// Get all the family aspects for a family. 
		public static bool GetAllFamStringsInOneCall(SecurityContext secCtxt, string libName, Guid idObject, out string[] sLangIdxs, out string[] sLangXmls)
		{
			using (Log log = new Log("ContentServiceMethods::GetAllFamStringsInOneCall", ""))
			{
				//Main
				//Check cache
				sLangIdxs = null;
				sLangXmls = null;
				byte[][] data = null;
				FamilyAspect[] aspects = null;

				Library library;
				bool dataError = true;
				string[] aspectNames = new string[1] { "FamilyStrings" };
				Cache.Objects.Family family;
				CacheUpdateTicket updateTicket = null;
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						updateTicket = CacheManager.CheckFamilyRevision(secCtxt, library, idObject, out family);
						if (updateTicket == null)
						{
							// A failed revision check returns false straight away. The caller
							// checks this result.
							return false; //Affects AddIn
						}

						//Something went wrong here? We have to have family data.
						if (family == null || family.FamilyAspects.ToClientByAspectName(aspectNames[0], out aspects, out data) == false)
						{
							dataError = false;
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}
				else
				{
					dataError = false;
				}

				//If the data was not up to date, fetch it from remote now. We've already checked the revision cache.
				try
				{
					if (dataError == false)
					{
						DateTime timeStart = DateTime.Now;
						aspects = ProviderInterface(secCtxt).GetFamilyAspects(secCtxt, libName, idObject, aspectNames, out data);
						DateTime timeEnd = DateTime.Now;

						if (bTrace)
						{
							//Dump input XML
							XmlElement mainNode = null;
							XmlDocument xmlDoc = GetXmlDoc("GetFamilyAspects", out mainNode, true);
							SerializeParam(mainNode, "libName", libName);
							SerializeParam(mainNode, "idObject", idObject.ToString());
							SerializeParam(mainNode, "aspectName", "FamilyStrings");
							DumpXML(xmlDoc, true);

							//Dump return values XML
							XmlDocument xmlDoc1 = GetXmlDoc("GetFamilyAspects", out mainNode, false);

							TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
							SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

							FamilyAspectsSerialize tempData = new FamilyAspectsSerialize();
							tempData.aspects = aspects;
							tempData.datas = data;

							XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(FamilyAspectsSerialize));
							StringWriter stringWriter = new StringWriter();
							XmlWriterSettings settings = new XmlWriterSettings();
							settings.OmitXmlDeclaration = true;
							XmlWriter writer = XmlWriter.Create(stringWriter, settings);
							serializer.Serialize(writer, tempData);
							writer.Close();
							stringWriter.Close();
							XmlDocument returnDoc = new XmlDocument();
							returnDoc.LoadXml(stringWriter.ToString());
							SerializeComplexParam(mainNode, returnDoc);
							DumpXML(xmlDoc1, false);
						}

						//Update cache... if it had the revision stored still. No point updating cache if we can't retain it.
						// Without a ticket (the cache had no library) nothing is stored.
						if (aspects.Length != 0 && updateTicket != null && CacheManager.GetLibrary(secCtxt, libName, out library) == true)
						{
							try
							{
								if (CacheManager.IsFamilyRevisionValid(idObject, library, updateTicket, out family) == true)
								{
									family.FamilyAspects.BeginUpdate();
									family.FamilyAspects.FromClient(aspects, data, false);
									family.FamilyAspects.AddAspectMap(aspectNames[0], true);
									family.FamilyAspects.EndUpdate();
								}
							}
							finally
							{
								CacheManager.ReleaseLibrary(library);
							}
						}
					}

					//Convert types
					int iLanguageCount = aspects.Length;
					int iCountDatas = data.Length;
					sLangIdxs = new string[iLanguageCount];
					for (int i = 0; i < iLanguageCount; i++)
					{
						string langIdx = aspects[i].Index; // library index
						sLangIdxs.SetValue(langIdx, i);
					}

					sLangXmls = new string[iCountDatas];
					for (int i = 0; i < iCountDatas; i++)
					{
						string langXml = ConvertByteArrayToString(data[i]);
						sLangXmls.SetValue(langXml, i);
					}
					return true; // Affects AddIn
				}
				catch (Exception)
				{
					log.WriteException();
					return false; // Affects AddIn
				}
			}
		}

		//Summary
		// Delete the given family from the library.
		public static void DeleteObject(SecurityContext secCtxt, string libName, Guid idObject)
		{
			using (Log log = new Log("ContentServiceMethods::DeleteObject", libName + idObject.ToString()))
			{
				//Main
				DateTime timeStart = DateTime.Now;
				ProviderInterface(secCtxt).DeleteFamily(secCtxt, libName, idObject);
				DateTime timeEnd = DateTime.Now;

				//Update cache
				Library library;
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						// The family entry is removed before the library is invalidated, so a
						// reader that still holds the library cannot find it.
						library.Families.Remove(Cache.Objects.Family.GetKeyFromClient(idObject));

						//Invalidate cache.
						CacheManager.InvalidateLibrary(secCtxt, libName);
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				//Trace
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("DeleteObject", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);
					SerializeParam(mainNode, "idObject", idObject.ToString());
					DumpXML(xmlDoc, true);

					DumpOutputXMLWithTimeOnly("DeleteObject", timeStart, timeEnd);
				}
			}
		}

		//Summary
		//Searches the content database for objects matching the specified query.
		public static XmlNode SearchFullText(SecurityContext secCtxt, string libName, ContentQuery query)
		{
			//Main
			DateTime timeStart = DateTime.Now;
			XmlNode rc = ProviderInterface(secCtxt).SearchFullText(secCtxt, libName, query);
			DateTime timeEnd = DateTime.Now;

			//Trace return values
			if (bTrace)
			{
				//Dump input XML
				XmlElement mainNode = null;
				XmlDocument xmlDoc = GetXmlDoc("Search", out mainNode, true);
				SerializeParam(mainNode, "libName", libName);

				XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(ContentQuery));
				StringWriter stringWriter = new StringWriter();
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.OmitXmlDeclaration = true;
				XmlWriter writer = XmlWriter.Create(stringWriter, settings);
				serializer.Serialize(writer, query);
				writer.Close();
				stringWriter.Close();
				XmlDocument returnXMLSearch = new XmlDocument();
				returnXMLSearch.LoadXml(stringWriter.ToString());
				SerializeComplexParam(mainNode, returnXMLSearch);

				DumpXML(xmlDoc, true);

				//Dump return values XML
				XmlDocument xmlDoc1 = GetXmlDoc("Search", out mainNode, false);

				TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
				SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

				XmlSerializer serializer1 = new System.Xml.Serialization.XmlSerializer(typeof(XmlNode));
				stringWriter = new StringWriter();
				writer = XmlWriter.Create(stringWriter, settings);
				serializer1.Serialize(writer, rc);
				writer.Close();
				stringWriter.Close();
				returnXMLSearch = new XmlDocument();
				returnXMLSearch.LoadXml(stringWriter.ToString());
				SerializeComplexParam(mainNode, returnXMLSearch);
				DumpXML(xmlDoc1, false);
			}

			return rc;
		}

		//Summary
		// Execute and return result of search.
		// Caller - Miniserver for repositories and Admin client for search
		// Note:
		// ServerSearchType_Full (2) - search for families within the full text with given operators
		// ServerSearchType_Meta (1) - search for families from meta tables with predefined operators
		// @Param strType is the search type which is found first in the return value of the stored procedure SearchType.
		public static XmlNode Search(SecurityContext secCtxt, string libName, ContentQuery query, bool recurse)
		{
			//Main
			DateTime timeStart = DateTime.Now;
			XmlNode rc = ProviderInterface(secCtxt).Search(secCtxt, libName, query, recurse);
			DateTime timeEnd = DateTime.Now;

			//Trace return values
			if (bTrace)
			{
				//Dump input XML
				XmlElement mainNode = null;
				XmlDocument xmlDoc = GetXmlDoc("Search", out mainNode, true);
				SerializeParam(mainNode, "libName", libName);
				SerializeParam(mainNode, "recurse", recurse ? "true" : "false");

				XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(ContentQuery));
				StringWriter stringWriter = new StringWriter();
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.OmitXmlDeclaration = true;
				XmlWriter writer = XmlWriter.Create(stringWriter, settings);
				serializer.Serialize(writer, query);
				writer.Close();
				stringWriter.Close();
				XmlDocument returnXMLSearch = new XmlDocument();
				returnXMLSearch.LoadXml(stringWriter.ToString());
				SerializeComplexParam(mainNode, returnXMLSearch);

				DumpXML(xmlDoc, true);

				//Dump return values XML
				XmlDocument xmlDoc1 = GetXmlDoc("Search", out mainNode, false);

				TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
				SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

				XmlSerializer serializer1 = new System.Xml.Serialization.XmlSerializer(typeof(XmlNode));
				stringWriter = new StringWriter();
				writer = XmlWriter.Create(stringWriter, settings);
				serializer1.Serialize(writer, rc);
				writer.Close();
				stringWriter.Close();
				returnXMLSearch = new XmlDocument();
				returnXMLSearch.LoadXml(stringWriter.ToString());
				SerializeComplexParam(mainNode, returnXMLSearch);
				DumpXML(xmlDoc1, false);
			}

			return rc;
		}

		public static Domain[] GetCategoryDomains(SecurityContext secCtxt, string libName)
		{
			using (Log log = new Log("ContentServiceMethods::GetCategoryDomains", libName))
			{
				//Check cache
				Library library;
				Domain[] rc = null;
				CacheUpdateTicket updateTicket = null;
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						//Check for revision flag.
						updateTicket = CacheManager.CheckLibraryRevision(secCtxt, library);
						if (updateTicket == null)
						{
							//The empty array should only be returned when we succeed remotely, but
							//that maintains the structure of this code as-is from before, and it's simpler.
							return new Domain[0];
						}

						//Retrieve from cache.
						if (library.Domains.ToClient(out rc, true) == true)
						{
							return rc;
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				//Retrieve from remote
				DateTime timeStart = DateTime.Now;
				rc = ProviderInterface(secCtxt).GetCategoryDomains(secCtxt, libName);
				DateTime timeEnd = DateTime.Now;

				if (rc == null)
				{
					rc = new Domain[0];
				}

				//Update cache...
				if (rc.Length != 0 && CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						if (CacheManager.IsLibraryRevisionValid(updateTicket, library) == true)
						{
							library.Domains.FromClient(rc, true);
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("GetCategoryDomains", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);
					DumpXML(xmlDoc, true);

					//Dump return values XML
					XmlDocument xmlDoc1 = GetXmlDoc("GetCategoryDomains", out mainNode, false);

					TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
					SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Domain[]));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, rc);
					writer.Close();
					stringWriter.Close();
					XmlDocument returnDoc = new XmlDocument();
					returnDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, returnDoc);
					DumpXML(xmlDoc1, false);
				}

				return rc;
			}
		}

		public static CategoryIcon[] FindCategoryIcons(SecurityContext secCtxt, string libName, Guid[] categoryIds)
		{
			using (Log log = new Log("ContentServiceMethods::FindCategoryIcons", libName))
			{
				//Check cache
				CategoryIcon[] rc = new CategoryIcon[categoryIds.Length];
				List<Guid> categoriesToFetch = new List<Guid>();
				Library library;
				CacheUpdateTicket updateTicket = null;

				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						Cache.Objects.CategoryIcon[] cicons = null;

						// A null ticket means the library revision check failed. In that case the
						// call returns an empty array instead of going remote.
						updateTicket = CacheManager.CheckCategoryIconRevisions(secCtxt, library, categoryIds, out cicons);
						if (updateTicket == null)
						{
							//The empty array should only be returned when we succeed remotely, but
							//that maintains the structure of this code as-is from before, and it's simpler.
							return new CategoryIcon[0];
						}

						for (int i = 0; i < cicons.Length; i++)
						{
							//If the revision is present and the content is present, return it. Otherwise retrieve later...
							if (cicons[i] == null || cicons[i].ToClient(out rc[i]) == false)
							{
								//Add to icons which need to be retrieved
								categoriesToFetch.Add(categoryIds[i]);
							}
						}

						//If we had everything for all the icons needed, return here
						if (categoriesToFetch.Count == 0)
						{
							return rc;
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				//Add all the icons to fetch if we had no cache
				if (categoriesToFetch.Count == 0)
				{
					categoriesToFetch.AddRange(categoryIds);
				}

				//Retrieve from remote
				DateTime timeStart = DateTime.Now;
				CategoryIcon[] rcFromRemote = ProviderInterface(secCtxt).FindCategoryIcons(secCtxt, libName, categoriesToFetch.ToArray());
				DateTime timeEnd = DateTime.Now;

				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("FindCategoryIcons", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Guid[]));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, categoriesToFetch.ToArray());
					writer.Close();
					stringWriter.Close();
					XmlDocument returnDoc = new XmlDocument();
					returnDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, returnDoc);
					DumpXML(xmlDoc, true);

					//Dump return values XML
					XmlDocument xmlDoc1 = GetXmlDoc("FindCategoryIcons", out mainNode, false);

					TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
					SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

					XmlSerializer serializer1 = new System.Xml.Serialization.XmlSerializer(typeof(CategoryIcon[]));
					stringWriter = new StringWriter();
					writer = XmlWriter.Create(stringWriter, settings);
					serializer1.Serialize(writer, rcFromRemote);
					writer.Close();
					stringWriter.Close();
					returnDoc = new XmlDocument();
					returnDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, returnDoc);
					DumpXML(xmlDoc1, false);
				}

				//Now remove any element in categoriesToFetch which is not present in remote fetch
				for (int i = rcFromRemote.Length - 1; i >= 0; i--)
				{
					// A negative Id marks a category with no icon on the server.
					if (rcFromRemote[i].Id < 0) //Invalid
					{
						categoriesToFetch.RemoveAt(i);
					}
				}

				//If we fetched remote icons, update the cache
				if (categoriesToFetch.Count > 0 && CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					//Update cache
					library.Categories.CategoryIcons.BeginUpdate();
					try
					{
						Cache.Objects.CategoryIcon[] cachedIcons;
						if (CacheManager.IsCategoryIconRevisionsValid(categoriesToFetch.ToArray(), library, updateTicket, out cachedIcons) == true)
						{
							//If we need to fetch, and it's valid in cache, update. If it was present before we updated it then the next fetch would
							//have been found in the previous code block for cache checking.
							int srcIndex, dstIndex;
							// srcIndex walks every remote result, while dstIndex moves forward with
							// each one that has an icon, written or already valid, so the cached
							// icons line up with the remote results.
							for (srcIndex = 0, dstIndex = 0; srcIndex < rcFromRemote.Length; srcIndex++)
							{
								if (rcFromRemote[srcIndex].Id != -1)
								{
									if (cachedIcons[dstIndex].IsIconValid(rcFromRemote[srcIndex]) == false)
										cachedIcons[dstIndex].FromClient(rcFromRemote[srcIndex]);
									dstIndex++;
								}
							}
						}
					}
					finally
					{
						library.Categories.CategoryIcons.EndUpdate();
						CacheManager.ReleaseLibrary(library);
					}
				}

				//Pull in any remaining entries
				{
					// Fills the gaps in rc in order from the remote results. This depends on the
					// remote array having one entry per requested id, in request order, for every
					// slot still left empty. Example: if slots 1 and 3 missed the cache,
					// rcFromRemote[0] fills slot 1 and rcFromRemote[1] fills slot 3.
					int dstIndex, srcIndex;
					for (dstIndex = 0, srcIndex = 0; dstIndex < rc.Length; dstIndex++)
					{
						if (rc[dstIndex] == null || rc[dstIndex].Icon == null)
						{
							rc[dstIndex] = rcFromRemote[srcIndex++];
						}
					}
				}
				return rc;
			}
		}
		
		public static long AddCategoryDomain(SecurityContext secCtxt, string libName, string domainName, bool hidden)
		{
			using (Log log = new Log("ContentServiceMethods::AddCategoryDomain", libName + domainName))
			{
				//Main
				DateTime timeStart = DateTime.Now;
				long rc = ProviderInterface(secCtxt).AddCategoryDomain(secCtxt, libName, domainName, hidden);
				DateTime timeEnd = DateTime.Now;

				//Invalidate cache.
				CacheManager.InvalidateLibrary(secCtxt, libName);

				//Trace return values
				if (bTrace == true)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("AddCategoryDomain", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);
					SerializeParam(mainNode, "domainName", domainName);
					SerializeParam(mainNode, "hidden", hidden ? "true" : "false");
					DumpXML(xmlDoc, true);

					DumpOutputXMLWithTimeOnly("AddCategoryDomain", timeStart, timeEnd);
				}
				return rc;
			}
		}

		public static void AddCategory(SecurityContext secCtxt, string libName, string domainName, Category cat, Guid parentCatName)
		{
			using (Log log = new Log("ContentServiceMethods::AddCategory", libName + cat.DisplayName?.ToString()))
			{
				NormalizeLocalization.NormalizeCategoryLocalization(ref cat);

				//Main
				DateTime timeStart = DateTime.Now;
				ProviderInterface(secCtxt).AddCategory(secCtxt, libName, domainName, cat, parentCatName);
				DateTime timeEnd = DateTime.Now;

				//Invalidate cache.
				CacheManager.InvalidateLibrary(secCtxt, libName);

				//Trace return values
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("AddCategory", out mainNode, true);

					AddCategorySerialize tempData = new AddCategorySerialize();
					tempData.libName = libName;
					tempData.domainName = domainName;
					tempData.cat = cat;
					tempData.parentCatName = parentCatName;

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(AddCategorySerialize));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, tempData);
					writer.Close();
					stringWriter.Close();
					XmlDocument tempDoc = new XmlDocument();
					tempDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, tempDoc);
					DumpXML(xmlDoc, true);

					DumpOutputXMLWithTimeOnly("AddCategory", timeStart, timeEnd);
				}
			}
		}

		public class AddCategorySerialize
		{
			public string libName;
			public string domainName;
			public Category cat; // Category Object
			public Guid parentCatName;
			
		}

		//Summary
		//Called from miniserver only (stream)
		public static void AddCategories(SecurityContext secCtxt, string libName, string domainName, Category[] cats)
		{	
			using (Log log = new Log("ContentServiceMethods::AddCategories", libName + domainName))
			{
				for(int i = 0; i < cats.Length; i++)
				{
					NormalizeLocalization.NormalizeCategoryLocalization(ref cats[i]);
				}

				//Main
				DateTime timeStart = DateTime.Now;
				ProviderInterface(secCtxt).AddCategories(secCtxt, libName, domainName, cats);
				DateTime timeEnd = DateTime.Now;

				//Invalidate cache.
				CacheManager.InvalidateLibrary(secCtxt, libName);

				//Trace return values
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("AddCategories", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);
					SerializeParam(mainNode, "domainName", domainName);

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Category[]));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, cats);
					writer.Close();
					stringWriter.Close();
					XmlDocument tempDoc = new XmlDocument();
					tempDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, tempDoc);
					DumpXML(xmlDoc, true);

					DumpOutputXMLWithTimeOnly("AddCategories", timeStart, timeEnd);
				}
			}
		}

		//Summary
		// Return a specific category (along with its sub-categories).
		public static Category GetCategory(SecurityContext secCtxt, string libName, string domainName, string categoryName, string strLanguage,
			bool getParams, bool getSubcats, bool getAttributes)
		{
			using (Log log = new Log("ContentServiceMethods::GetCategory", libName + categoryName))
			{
				//Check cache
				Library library;
				Category rc;
				Guid tmpGuid;
				CacheUpdateTicket updateTicket = null;
				byte cacheState = CacheUtil.NewCCState;
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						Cache.Objects.Category cat;
						bool foundInDomain = false;

						//We have three cases:
						//1. The full list has been fetched from remote, it's not refreshRequired and the domain has a CategoryRef to that cat.
						//2. The domain is refreshRequired, but the list hasn't been fully fetched.
						//3. The list is fully cached and up to date, but the category is not in it. Then it doesn't exist.

						Cache.Objects.Domain domain = library.Domains.Find(Cache.Objects.Domain.GetKeyFromClient(domainName));

						// A fresh domain entry decides the matter. If the domain lists the
						// category, it can be served from cache. If the domain's list is complete
						// and the category is missing, the category does not exist and null is
						// returned without a remote call.
						if (domain != null && !domain.IsRefreshRequired)
						{
							if (domain.CategoryRef.Find(new Guid(categoryName), out tmpGuid))
							{
								foundInDomain = true;
							}
							else if (domain.CategoryRef.IsFullyCached)
							{
								return null;
							}
						}
						else if (library.Domains.IsRefreshRequired == false && library.Domains.IsFullyCached)
						{
							return null;
						}

						updateTicket = CacheManager.CheckCategoryRevision(secCtxt, library, new Guid(categoryName), out cat);
						if (updateTicket == null)
						{
							return null;
						}

						//Update state...
						if (getParams)
							cacheState = CacheUtil.AddState(cacheState, CacheUtil.State_WantParams);
						if (getSubcats)
							cacheState = CacheUtil.AddState(cacheState, CacheUtil.State_WantSubcats);
						if (getAttributes)
							cacheState = CacheUtil.AddState(cacheState, CacheUtil.State_WantAttribs);

						//Fetch from cache
						byte cacheStateOut = cacheState;
						if (foundInDomain && cat != null && cat.ToClient(strLanguage, cacheState, out rc, out cacheStateOut))
						{
							return rc;
						}

						//Not in cache. We fall through to getting the data from remote

						//Retrieve the whole request from remote.
						rc = ProviderInterface(secCtxt).GetCategory(secCtxt, libName, domainName, categoryName, strLanguage, getParams, getSubcats, getAttributes);
						if (rc == null)
						{
							return null;
						}

						//Update the revision information also. This isn't as important, but it'll save us doing this later.
						string domainKey = Cache.Objects.Domain.GetKeyFromClient(domainName);

						library.Domains.BeginUpdate();
						if (domain == null)
						{
							domain = library.Domains.CreateObject(domainKey);
							library.Domains.Add(domain);
						}

						// Registers the fetched category under its domain so that a later call
						// finds foundInDomain true. The domain is created here if it was not
						// cached.
						Category[] catAry = new Category[1];
						catAry[0] = rc;
						domain.CategoryRef.FromClient(catAry, false);
						library.Domains.EndUpdate();

						//Update cache
						library.Categories.BeginUpdate();
						if (CacheManager.IsCategoryRevisionValid(new Guid(categoryName), library, updateTicket, out cat) == true)
						{
							cat.FromClient(strLanguage, rc, cacheState);
						}
						library.Categories.EndUpdate();

						// A category whose revision changed during the fetch is answered as fetched.
						if (cat == null)
						{
							return rc;
						}

						//Verify that the object is valid before returning it. This can occur if we ask for a specific language that isn't present.
						if (cat.ToClient(strLanguage, cacheState, out rc, out cacheStateOut))
						{
							return rc;
						}
						return null;
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				//Retrieve from remote
				DateTime timeStart = DateTime.Now;
				Category result = ProviderInterface(secCtxt).GetCategory(secCtxt, libName, domainName, categoryName, strLanguage, getParams, getSubcats, getAttributes);
				DateTime timeEnd = DateTime.Now;

				//Trace
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("GetCategory", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);
					SerializeParam(mainNode, "domainName", domainName);
					SerializeParam(mainNode, "categoryName", categoryName);
					SerializeParam(mainNode, "strLanguage", strLanguage);
					SerializeParam(mainNode, "getParams", getParams ? "true" : "false");
					SerializeParam(mainNode, "getSubcats", getSubcats ? "true" : "false");
					SerializeParam(mainNode, "getAttributes", getAttributes ? "true" : "false");
					DumpXML(xmlDoc, true);

					//Dump return values XML
					XmlDocument xmlDoc1 = GetXmlDoc("GetCategory", out mainNode, false);

					TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
					SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Category));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, result);
					writer.Close();
					stringWriter.Close();
					XmlDocument returnDoc = new XmlDocument();
					returnDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, returnDoc);
					DumpXML(xmlDoc1, false);
				}
				return result;
			}
		}

		public static Category[] GetCategories(SecurityContext secCtxt, string libName, string strDomain, string strLanguage)
		{
			using (Log log = new Log("ContentServiceMethods::GetCategories", libName + strDomain))
			{
				//Check cache
				Category[] rc = null;
				Library library;
				Cache.Objects.Domain domain = null;
				CacheUpdateTicket updateTicket = null;
				RootCategoryList categories;
				byte cacheState = CacheUtil.NewCCState;
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					categories = library.Categories;

					try
					{
						//Check library revision. We verify after all the data is retrieved when we update the cache.
						updateTicket = CacheManager.CheckLibraryRevision(secCtxt, library);
						if (updateTicket == null)
						{
							//Library out of revision. Operation failed because library was removed.
							return new Category[0];
						}

						//Get the cached domain. Null indicates we must fetch it.
						domain = library.Domains.Find(Cache.Objects.Domain.GetKeyFromClient(strDomain));
						// Cached categories are served only when every part is present, and
						// parameters, subcategories, attributes and change table are all
						// requested. Any single miss discards the partial result and refetches the
						// whole domain.
						if (domain != null && !domain.IsRefreshRequired)
						{
							//Everything here is valid. We need to have every field set.
							cacheState = CacheUtil.AddState(cacheState, CacheUtil.State_WantParams);
							cacheState = CacheUtil.AddState(cacheState, CacheUtil.State_WantSubcats);
							cacheState = CacheUtil.AddState(cacheState, CacheUtil.State_WantAttribs);
							cacheState = CacheUtil.AddState(cacheState, CacheUtil.State_WantChangeTable);

							//Get category revision IDs.
							Guid[] categoryIds;
							if (domain.CategoryRef.ToClient(out categoryIds))
							{
								//Fetch from cache
								bool dataError = true;
								rc = new Category[categoryIds.Length];

								for (int i = 0; i < categoryIds.Length; i++)
								{
									byte cacheStateOut = cacheState;

									Cache.Objects.Category cat = categories.RecursiveFind(Cache.Objects.Category.GetKeyFromClient(categoryIds[i]));
									if (cat == null || cat.ToClient(strLanguage, cacheState, out rc[i], out cacheStateOut) == false)
									{
										dataError = false;
										// Despite its name, dataError stays true when every
										// category was found. It becomes false on the first miss,
										// which breaks the loop and falls back to the remote call.
										break;
									}
								}

								//Operation complete.
								if (dataError)
								{
									return rc;
								}
							}
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				//If we got here, we need to fetch everything from remote
				//Retrieve from remote
				DateTime timeStart = DateTime.Now;
				rc = ProviderInterface(secCtxt).GetCategories(secCtxt, libName, strDomain, strLanguage);
				DateTime timeEnd = DateTime.Now;

				//Update cache. We still verify, because it's possible the library is removed after we fetch data from remote, so we're double checking.
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true && CacheManager.IsLibraryRevisionValid(updateTicket, library) == true)
				{
					try
					{
						string domainKey = Cache.Objects.Domain.GetKeyFromClient(strDomain);
						domain = library.Domains.Find(domainKey);
						categories = library.Categories;

						if (rc.Length != 0)
						{
							categories.BeginUpdate();
							foreach (Category cat in rc)
							{
								string catKey = Cache.Objects.Category.GetKeyFromClient(cat);
								Cache.Objects.Category cacheCat = categories.RecursiveFind(catKey);
								if (cacheCat == null)
								{
									cacheCat = categories.CreateObject(catKey);
									categories.Add(cacheCat);
								}
								// When the remote path runs without a fresh domain, cacheState is
								// still NewCCState, so entries are stored with only that base
								// state.
								cacheCat.FromClient(strLanguage, cat, cacheState);
							}
							categories.EndUpdate();

							library.Domains.BeginUpdate();
							if (domain == null)
							{
								domain = library.Domains.CreateObject(domainKey);
								library.Domains.Add(domain);
							}
							domain.CategoryRef.FromClient(rc);
							library.Domains.EndUpdate();
						}
						else
						{
							//Clear cache if we didn't get anything. This can be a problem for example if we have a cache entry for an empty domain/library. We should remove it.
							if (domain != null)
							{
								Guid[] categoryIds;
								if (domain.CategoryRef.ToClient(out categoryIds))
								{
									categories.BeginUpdate();
									foreach (Guid id in categoryIds)
									{
										categories.Remove(Cache.Objects.Category.GetKeyFromClient(id));
									}
									categories.EndUpdate();
								}

								library.Domains.Remove(domain.Key);
							}
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}
				else
				{
					// A library taken whose revision changed during the fetch is let go unchanged.
					CacheManager.ReleaseLibrary(library);
				}

				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("GetCategories", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);
					SerializeParam(mainNode, "strDomain", strDomain);
					SerializeParam(mainNode, "strLanguage", strLanguage);
					DumpXML(xmlDoc, true);

					//Dump return values XML
					XmlDocument xmlDoc1 = GetXmlDoc("GetCategories", out mainNode, false);

					TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
					SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Category[]));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, rc);
					writer.Close();
					stringWriter.Close();
					XmlDocument returnDoc = new XmlDocument();
					returnDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, returnDoc);
					DumpXML(xmlDoc1, false);
				}

				return rc;
			}
		}



		//Summary
		// Delete a category and all its sub categories.
		// Variables:
		//    libName - Name of library.
		//    domainName - Domain from which to delete.
		//    categoryName - Category to delete.
		public static void DeleteCategory(SecurityContext secCtxt, string libName, string strDomain, string categoryName)
		{
			using (Log log = new Log("ContentServiceMethods::DeleteCategory", libName + categoryName))
			{
				//Main
				DateTime timeStart = DateTime.Now;
				ProviderInterface(secCtxt).DeleteCategory(secCtxt, libName, strDomain, categoryName);
				DateTime timeEnd = DateTime.Now;

				//Update cache
				Library library;
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						// The category id must be a GUID string, or this throws after the provider
						// has already deleted the category.
						library.Categories.Remove(Cache.Objects.Category.GetKeyFromClient(new Guid(categoryName)));

						//Invalidate cache.
						CacheManager.InvalidateLibrary(secCtxt, libName);
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				//Trace
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("DeleteCategory", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);
					SerializeParam(mainNode, "strDomain", strDomain);
					SerializeParam(mainNode, "categoryName", categoryName);
					DumpXML(xmlDoc, true);

					DumpOutputXMLWithTimeOnly("DeleteCategory", timeStart, timeEnd);
				}
			}
		}

		//Summary
		// Called only by Miniserver
		// Update given category to the library.
		public static void UpdateCategory(SecurityContext secCtxt, string libName, string strDomain, Guid internalName, 
			Value[] displayNames, string icon, CategoryAttribute[] attributes)
		{
			using (Log log = new Log("ContentServiceMethods::UpdateCategory", libName + internalName.ToString()))
			{
				//Main
				DateTime timeStart = DateTime.Now;
				ProviderInterface(secCtxt).UpdateCategory(secCtxt, libName, strDomain, internalName, displayNames, icon, attributes);
				DateTime timeEnd = DateTime.Now;

				//Invalidate cache.
				CacheManager.InvalidateLibrary(secCtxt, libName);

				//Trace
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("UpdateCategory", out mainNode, true);

					UpdateCategorySerialize tempData = new UpdateCategorySerialize();
					tempData.libName = libName;
					tempData.strDomain = strDomain;
					tempData.internalName = internalName;
					tempData.displayNames = displayNames;
					tempData.icon = icon;
					tempData.attributes = attributes;

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(UpdateCategorySerialize));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, tempData);
					writer.Close();
					stringWriter.Close();
					XmlDocument tempDoc = new XmlDocument();
					tempDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, tempDoc);
					DumpXML(xmlDoc, true);

					DumpOutputXMLWithTimeOnly("UpdateCategory", timeStart, timeEnd);
				}
			}
		}

		public class UpdateCategorySerialize
		{
			public string libName;
			public string strDomain;
			public string icon;
			public Guid internalName;
			public Value[] displayNames;
			public CategoryAttribute[] attributes;
		}

		//Summary
		//Caller - Miniserver Process / Import from stream
		public static void AddCategoryParameter(SecurityContext secCtxt, string libName, string domainName, Guid internalName, CategoryParameter param)
		{
			using (Log log = new Log("ContentServiceMethods::AddCategoryParameter", libName + param.DisplayName1))
			{
				NormalizeLocalization.NormalizeCategoryParameterLocalization(ref param);

				//Main
				DateTime timeStart = DateTime.Now;
				ProviderInterface(secCtxt).AddCategoryParameter(secCtxt, libName, domainName, internalName, param);
				DateTime timeEnd = DateTime.Now;

				//Invalidate cache.
				CacheManager.InvalidateLibrary(secCtxt, libName);

				//Trace
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("AddCategoryParameter", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);
					SerializeParam(mainNode, "domainName", domainName);
					SerializeParam(mainNode, "internalName", internalName.ToString());

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(CategoryParameter));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, param);
					writer.Close();
					stringWriter.Close();
					XmlDocument tempDoc = new XmlDocument();
					tempDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, tempDoc);
					DumpXML(xmlDoc, true);

					DumpOutputXMLWithTimeOnly("AddCategoryParameter", timeStart, timeEnd);
				}
			}
		}


		//Summary
		// Delete a category's list of parameters.
		// Caller - Miniserver Process
		public static void DeleteCategoryParameter(SecurityContext secCtxt, string libName, string domainName, Guid internalName, Guid paramInternalName)
		{
			using (Log log = new Log("ContentServiceMethods::DeleteCategoryParameter", libName + paramInternalName.ToString()))
			{
				//Main
				DateTime timeStart = DateTime.Now;
				ProviderInterface(secCtxt).DeleteCategoryParameter(secCtxt, libName, domainName, internalName, paramInternalName);
				DateTime timeEnd = DateTime.Now;

				//Update cache
				Library library;
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						// Despite the name, this looks up the category using the parameter key
						// helper on the category id, and then removes the parameter from that
						// category.
						Cache.Objects.Category cat = library.Categories.RecursiveFind(Cache.Objects.CategoryParameter.GetKeyFromClient(internalName));
						if (cat != null && cat.Parameters != null)
						{
							cat.Parameters.Remove(Cache.Objects.CategoryParameter.GetKeyFromClient(paramInternalName));
						}

						//Invalidate cache.
						CacheManager.InvalidateLibrary(secCtxt, libName);
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				//Trace
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("DeleteCategoryParameter", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);
					SerializeParam(mainNode, "domainName", domainName);
					SerializeParam(mainNode, "internalName", internalName.ToString());
					SerializeParam(mainNode, "paramInternalName", paramInternalName.ToString());
					DumpXML(xmlDoc, true);

					DumpOutputXMLWithTimeOnly("DeleteCategoryParameter", timeStart, timeEnd);
				}
			}
		}

		//Summary
		//Caller - Miniserver Process
		public static void DeleteDerivedFamilyLink(SecurityContext secCtxt, string libName, Guid moniker)
		{
			using (Log log = new Log("ContentServiceMethods::DeleteDerivedFamilyLink", libName + moniker.ToString()))
			{
				//Main
				DateTime timeStart = DateTime.Now;
				ProviderInterface(secCtxt).DeleteDerivedFamilyLink(secCtxt, libName, moniker);
				DateTime timeEnd = DateTime.Now;

				//Invalidate cache.
				CacheManager.InvalidateLibrary(secCtxt, libName);

				//Trace
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("DeleteDerivedFamilyLink", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);
					SerializeParam(mainNode, "moniker", moniker.ToString());
					DumpXML(xmlDoc, true);

					DumpOutputXMLWithTimeOnly("DeleteDerivedFamilyLink", timeStart, timeEnd);
				}
			}
		}

		//Summary
		// Return the revision ID of the table of contents, indicating the Update Catalog
		// date/time of the library. This is the same value that NeedsUpdate sets.
		public static Guid GetTableOfContentsVersion(SecurityContext secCtxt, string libName)
		{
			using (Log log = new Log("ContentServiceMethods::GetTableOfContentsVersion", libName))
			{
				//Main
				DateTime timeStart = DateTime.Now;
				Guid rc = ProviderInterface(secCtxt).GetTableOfContentsVersion(secCtxt, libName);
				DateTime timeEnd = DateTime.Now;

				//Trace return values
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("GetTableOfContentsVersion", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);
					DumpXML(xmlDoc, true);

					//Dump return values XML
					XmlDocument xmlDoc1 = GetXmlDoc("GetTableOfContentsVersion", out mainNode, false);

					TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
					SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

					SerializeParam(mainNode, "NeedsUpdate", rc.ToString());
					DumpXML(xmlDoc1, false);
				}

				return rc;
			}
		}

		//Summary
		// Add Derived Family
		public static Family AddDerivedFamily(SecurityContext secCtxt, string destLibName, long srcLibID, Guid srcFamilyGuid)
		{
			//Trace start
			if (bTrace)
			{
				//Dump input XML
				XmlElement mainNode = null;
				XmlDocument xmlDoc = GetXmlDoc("AddDerivedFamily", out mainNode, true);
				SerializeParam(mainNode, "destLibName", destLibName);
				SerializeParam(mainNode, "srcLibID", srcLibID.ToString());
				SerializeParam(mainNode, "srcFamilyGuid", srcFamilyGuid.ToString());
				DumpXML(xmlDoc, true);
			}

			using (Log log = new Log("ContentServiceMethods::AddDerivedFamily", destLibName + srcFamilyGuid.ToString()))
			{
				//Execute function
				DateTime timeStart = DateTime.Now;
				Family rc = ProviderInterface(secCtxt).AddDerivedFamily(secCtxt, destLibName, srcLibID, srcFamilyGuid);
				DateTime timeEnd = DateTime.Now;

				//Invalidate cache.
				CacheManager.InvalidateLibrary(secCtxt, destLibName);

				//Trace return values
				if (bTrace)
				{
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("AddDerivedFamily", out mainNode, false);
					TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
					SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Family));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, rc);
					writer.Close();
					stringWriter.Close();
					XmlDocument returnDoc = new XmlDocument();
					returnDoc.LoadXml(stringWriter.ToString());

					SerializeComplexParam(mainNode, returnDoc);
					DumpXML(xmlDoc, false);
				}

				//Return
				return rc;
			}
		}


		//Summary
		// Return all family aspects for this family. This produces two arrays of the matching
		// entries in the corresponding lists where a family family aspect will contain the
		// metadata for an aspect, and the byte[] array will contain the corresponding data.
		public static FamilyAspect[] GetAllFamilyAspects(SecurityContext secCtxt, string libName, Guid familyId, out byte[][] datas)
		{
			using (Log log = new Log("ContentServiceMethods::GetAllFamilyAspects", libName + familyId.ToString()))
			{
				//Check full cache.
				datas = null;
				FamilyAspect[] aspects;
				Cache.Objects.Family family;
				Library library;
				CacheUpdateTicket updateTicket = null;
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						updateTicket = CacheManager.CheckFamilyRevision(secCtxt, library, familyId, out family);
						if (updateTicket == null)
						{
							//The empty array should only be returned when we succeed remotely, but
							//that maintains the structure of this code as-is from before, and it's simpler.
							return new FamilyAspect[0];
						}

						//Something went wrong here? We have to have family data.
						if (family != null && family.FamilyAspects.ToClient(out aspects, out datas, true) == true)
						{
							return aspects;
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				try
				{
					//Retrieve from remote
					DateTime timeStart = DateTime.Now;
					aspects = ProviderInterface(secCtxt).GetAllFamilyAspects(secCtxt, libName, familyId, out datas);
					DateTime timeEnd = DateTime.Now;

					if (bTrace)
					{
						//Dump input XML
						XmlElement mainNode = null;
						XmlDocument xmlDoc = GetXmlDoc("GetAllFamilyAspects", out mainNode, true);
						SerializeParam(mainNode, "libName", libName);
						SerializeParam(mainNode, "familyId", familyId.ToString());
						DumpXML(xmlDoc, true);

						//Dump return values XML
						XmlDocument xmlDoc1 = GetXmlDoc("GetAllFamilyAspects", out mainNode, false);

						TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
						SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

						FamilyAspectsSerialize tempData = new FamilyAspectsSerialize();
						tempData.aspects = aspects;
						tempData.datas = datas;

						XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(FamilyAspectsSerialize));
						StringWriter stringWriter = new StringWriter();
						XmlWriterSettings settings = new XmlWriterSettings();
						settings.OmitXmlDeclaration = true;
						XmlWriter writer = XmlWriter.Create(stringWriter, settings);
						serializer.Serialize(writer, tempData);
						writer.Close();
						stringWriter.Close();
						XmlDocument returnDoc = new XmlDocument();
						returnDoc.LoadXml(stringWriter.ToString());
						SerializeComplexParam(mainNode, returnDoc);
						DumpXML(xmlDoc1, false);
					}

				}
				catch
				{
					return new FamilyAspect[0];
				}

				//Update cache... 
				if (aspects.Length != 0 && CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						if (CacheManager.IsFamilyRevisionValid(familyId, library, updateTicket, out family) == true)
						{
							// An empty reply is not cached, so a family without aspects is asked for
							// again next time.
							family.FamilyAspects.FromClient(aspects, datas, true);
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}
				
				return aspects;
			}
		}

		//Summary
		// Return a single family aspect.
		// The fetched aspect is stored in cache to avoid possibly redundant requests.
		public static FamilyAspect GetFamilyAspect(SecurityContext secCtxt, string libName, Guid familyId, string aspectName, string index, out byte[] data)
		{
			using (Log log = new Log("ContentServiceMethods::GetFamilyAspect", libName + familyId.ToString() + aspectName))
			{
				//Check cache.
				data = null;
				FamilyAspect rc = null;
				Library library;
				Cache.Objects.Family family;
				CacheUpdateTicket updateTicket = null;
				// The cache key combines the aspect name and index. After a fetch the key is
				// rebuilt from the returned aspect, which may normalize it differently.
				string key = Cache.Objects.FamilyAspect.GetKeyFromClient(aspectName, index);
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						updateTicket = CacheManager.CheckFamilyRevision(secCtxt, library, familyId, out family);
						if (updateTicket == null)
						{
							return null; //The family doesn't exist anymore.
						}

						//Check for data.
						if (family != null)
						{
							Cache.Objects.FamilyAspect cachedRc = family.FamilyAspects.Find(key);
							// Both the metadata and the data must be present. An entry with only
							// one of them counts as a miss.
							if (cachedRc != null && cachedRc.ToClient(out rc) && cachedRc.ToClient(out data))
							{
								return rc; //We have the data we need.
							}
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				try
				{
					//Retrieve from remote
					DateTime timeStart = DateTime.Now;
					rc = ProviderInterface(secCtxt).GetFamilyAspect(secCtxt, libName, familyId, aspectName, index, out data);
					DateTime timeEnd = DateTime.Now;

					if (bTrace)
					{
						//Dump input XML
						XmlElement mainNode = null;
						XmlDocument xmlDoc = GetXmlDoc("GetFamilyAspect", out mainNode, true);
						SerializeParam(mainNode, "libName", libName);
						SerializeParam(mainNode, "familyId", familyId.ToString());
						SerializeParam(mainNode, "aspectName", aspectName);
						SerializeParam(mainNode, "index", index);
						DumpXML(xmlDoc, true);

						//Dump return values XML
						XmlDocument xmlDoc1 = GetXmlDoc("GetFamilyAspect", out mainNode, false);

						TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
						SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

						FamilyAspectsSerialize tempData = new FamilyAspectsSerialize();
						tempData.aspects = new FamilyAspect[1] { rc };
						tempData.datas = new byte[1][] { data };

						XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(FamilyAspectsSerialize));
						StringWriter stringWriter = new StringWriter();
						XmlWriterSettings settings = new XmlWriterSettings();
						settings.OmitXmlDeclaration = true;
						XmlWriter writer = XmlWriter.Create(stringWriter, settings);
						serializer.Serialize(writer, tempData);
						writer.Close();
						stringWriter.Close();
						XmlDocument returnDoc = new XmlDocument();
						returnDoc.LoadXml(stringWriter.ToString());
						SerializeComplexParam(mainNode, returnDoc);
						DumpXML(xmlDoc1, false);
					}

					//Update cache, after verifying the data hasn't been refreshed in the meantime.
					if (CacheManager.GetLibrary(secCtxt, libName, out library) == true && CacheManager.IsFamilyRevisionValid(familyId, library, updateTicket, out family) == true)
					{
						try
						{
							FamilyAspectList familyAspects = family.FamilyAspects;
							if (rc != null)
							{
								key = Cache.Objects.FamilyAspect.GetKeyFromClient(rc);

								// The lock only stops concurrent writers to this family's aspects.
								// Other paths, such as the Remove below, do not take it.
								lock (familyAspects)
								{
									Cache.Objects.FamilyAspect cachedRc = familyAspects.Find(key);

									familyAspects.BeginUpdate();
									if (cachedRc == null)
									{
										cachedRc = familyAspects.CreateObject(key);
										familyAspects.Add(cachedRc);
									}
									cachedRc.FromClient(rc);
									cachedRc.FromClient(data);
									familyAspects.EndUpdate();
								}
							}
							else
							{
								familyAspects.Remove(key);
							}
						}
						finally
						{
							CacheManager.ReleaseLibrary(library);
						}
					}
					else
					{
						// A library taken whose revision changed during the fetch is let go unchanged.
						CacheManager.ReleaseLibrary(library);
					}
					return rc;
				}
				catch
				{
					return null;
				}
			}
		}

		//Summary
		// Return all family aspects of the matching monikers and names
		public static FamilyAspect[] GetFamilyAspectsByMonikers(SecurityContext secCtxt, string libName, Guid[] monikers, string aspectName, out byte[][] datas)
		{
			using (Log log = new Log("ContentServiceMethods::GetFamilyAspectsByMonikers", libName + aspectName))
			{
				//Check cache
				datas = new byte[0][];
				Cache.Objects.Family[] families = null;
				Library library;
				List<Guid> monikersToGet = new List<Guid>();
				FamilyAspect[] rc = new FamilyAspect[monikers.Length];
				byte[][] data = new byte[monikers.Length][];
				CacheUpdateTicket updateTicket = null;
				FamilyAspect[] rFromRemote;
				byte[][] dataFromRemote;

				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					// The ticket is taken before the try block, but the library is still released
					// in finally on every path out, including the early return.
					updateTicket = CacheManager.CheckFamilyRevisions(secCtxt, library, monikers, out families);
					try
					{
						if (updateTicket == null)
						{
							return new FamilyAspect[0]; //Family revision or library missing.
						}

						//Fetch from cache
						for (int i = 0; i < families.Length; i++)
						{
							FamilyAspect[] aspects;
							byte[][] datasTmp;

							if (families[i] == null || !families[i].FamilyAspects.ToClientByAspectName(aspectName, out aspects, out datasTmp) || aspects.Length < 1 || datasTmp.Length < 1)
							{
								//Fetch from remote...
								monikersToGet.Add(monikers[i]);
							}
							else
							{
								rc[i] = aspects[0];
								data[i] = datasTmp[0];
							}
						}

						//If we needed to get all the data, we're done
						if (monikersToGet.Count == 0)
						{
							datas = data;
							return rc;
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}
				else
				{
					monikersToGet.AddRange(monikers);
				}

				try
				{
					//Retrieve from remote
					DateTime timeStart = DateTime.Now;
					// If every moniker was found in the cache, the method returned above, so the
					// list sent here is never empty when the cache was read. It holds all monikers
					// when the cache was unavailable.
					rFromRemote = ProviderInterface(secCtxt).GetFamilyAspectsByMonikers(secCtxt, libName, monikersToGet.ToArray(), aspectName, out dataFromRemote);
					DateTime timeEnd = DateTime.Now;

					if (bTrace)
					{
						//Dump input XML
						XmlElement mainNode = null;
						XmlDocument xmlDoc = GetXmlDoc("GetFamilyAspectsByMonikers", out mainNode, true);
						SerializeParam(mainNode, "libName", libName);
						SerializeParam(mainNode, "aspectName", aspectName);

						XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Guid[]));
						StringWriter stringWriter = new StringWriter();
						XmlWriterSettings settings = new XmlWriterSettings();
						settings.OmitXmlDeclaration = true;
						XmlWriter writer = XmlWriter.Create(stringWriter, settings);
						serializer.Serialize(writer, monikersToGet.ToArray());
						writer.Close();
						stringWriter.Close();
						XmlDocument returnDoc = new XmlDocument();
						returnDoc.LoadXml(stringWriter.ToString());
						SerializeComplexParam(mainNode, returnDoc);
						DumpXML(xmlDoc, true);

						//Dump return XML
						XmlDocument xmlDoc1 = GetXmlDoc("GetFamilyAspectsByMonikers", out mainNode, false);

						TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
						SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

						FamilyAspectsSerialize tempData = new FamilyAspectsSerialize();
						tempData.aspects = rFromRemote;
						tempData.datas = dataFromRemote;

						XmlSerializer serializer1 = new System.Xml.Serialization.XmlSerializer(typeof(FamilyAspectsSerialize));
						stringWriter = new StringWriter();
						writer = XmlWriter.Create(stringWriter, settings);
						serializer1.Serialize(writer, tempData);
						writer.Close();
						stringWriter.Close();
						returnDoc = new XmlDocument();
						returnDoc.LoadXml(stringWriter.ToString());
						SerializeComplexParam(mainNode, returnDoc);
						DumpXML(xmlDoc1, false);

					}

				}
				catch
				{
					return new FamilyAspect[0];
				}

				//Update cache, but don't create any new entries. We don't need to go through all this code for the cache... if we do, we should only process
				//events for which we have valid cached data.
				if (rFromRemote.Length != 0)
				{
					List<Guid> monikersFromRemote = new List<Guid>();
					monikersFromRemote.AddRange(monikers);

					List<Guid> monikersFinal = new List<Guid>();
					List<int> rIndexes = new List<int>();
					List<int> cIndexes = new List<int>();
					// Only remote entries with an aspect name count as found. Entries without one
					// are left null here and are replaced with blank aspects below.
					for (int i = 0; i < rFromRemote.Length; i++)
					{
						if (String.IsNullOrEmpty(rFromRemote[i].AspectName) == false)
						{
							// cache_index is the position of this moniker in the original request.
							// The remote result index i refers to monikersToGet, so both indexes
							// are recorded in order to write into rc and data later.
							int cache_index = monikersFromRemote.IndexOf(monikersToGet[i]);

							monikersFinal.Add(monikersToGet[i]);
							rIndexes.Add(i);
							cIndexes.Add(cache_index);
						}
					}

					Cache.Objects.Family[] familiesToUpdate;
					// Without a ticket (the cache had no library) nothing is stored.
					if (updateTicket != null && CacheManager.GetLibrary(secCtxt, libName, out library) == true && CacheManager.IsFamilyRevisionsValid(monikersFinal.ToArray(), library, updateTicket, out familiesToUpdate) == true)
					{
						try
						{
							// familiesToUpdate is indexed like monikersFinal, which is built in
							// the same order as rIndexes. That is why rIndexes[i] selects the
							// matching remote entry.
							for (int i = 0; i < familiesToUpdate.Length; i++)
							{
								if (familiesToUpdate[i] != null)
								{
									lock (familiesToUpdate[i].FamilyAspects)
									{

										//We want to update cache for this family. 
										FamilyAspect tempAspectObject = rFromRemote[rIndexes[i]];
										byte[] tempAspectObjectData = dataFromRemote[rIndexes[i]];

										familiesToUpdate[i].FamilyAspects.BeginUpdate();

										string key = Cache.Objects.FamilyAspect.GetKeyFromClient(tempAspectObject);
										Cache.Objects.FamilyAspect fa = familiesToUpdate[i].FamilyAspects.Find(key);
										if (fa == null)
										{
											fa = familiesToUpdate[i].FamilyAspects.CreateObject(key);
											familiesToUpdate[i].FamilyAspects.Add(fa);
										}
										fa.FromClient(tempAspectObject);
										fa.FromClient(tempAspectObjectData);

										familiesToUpdate[i].FamilyAspects.EndUpdate();
									}
								}
							}
						}
						finally
						{
							CacheManager.ReleaseLibrary(library);
						}
					}
					else
					{
						// A library taken whose revision changed during the fetch is let go unchanged.
						CacheManager.ReleaseLibrary(library);
					}

					for (int i = 0; i < cIndexes.Count; i++)
					{
						rc[cIndexes[i]] = rFromRemote[rIndexes[i]];
						data[cIndexes[i]] = dataFromRemote[rIndexes[i]];
					}
				}

				//Clear undone entries
				for (int i = 0; i < rc.Length; i++)
				{
					if (rc[i] == null)
					{
						rc[i] = new FamilyAspect();
						rc[i].AspectName = null;
						rc[i].Format = null;
						rc[i].Index = null;
					}
				}

				datas = data;
				return rc;
			}
		}

		public static TableOfContents GetTableOfContents2(SecurityContext secCtxt, string libName, string lang)
		{
			using (Log log = new Log("ContentServiceMethods::GetTableOfContents2", libName))
			{
				Library library;
				CacheUpdateTicket updateTicket = null; //Full sync.
				TableOfContents rc = null;
				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						updateTicket = CacheManager.CheckLibraryRevision(secCtxt, library);
						if (updateTicket == null)
						{
							return null; //Library operation failed because library was missing.
						}

						//Each query should be idempotent - return the same record or all the records each time.
						TOCLibrary[] tocLibrary = new TOCLibrary[1];
						TOCCategory[] tocCategory = null;
						TOCFamily[] tocFamilies = null;

						CategoryList cachedCategories = library.Categories;
						FamilyList cachedFamilies = library.Families;

						// A cache hit needs all three parts at once: the library record, the
						// categories and the families in this language. If any part is missing,
						// the whole table is fetched again.
						if (library.ToClient(out tocLibrary[0]) && cachedCategories.ToClient(lang, out tocCategory, true) && cachedFamilies.ToClient(lang, out tocFamilies, true))
						{
							rc = new TableOfContents();
							rc.Libraries = tocLibrary;
							rc.Categories = tocCategory;
							rc.Families = tocFamilies;
							rc.lang = lang;
							return rc;
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				try
				{
					//Retrieve from remote
					DateTime timeStart = DateTime.Now;
					rc = ProviderInterface(secCtxt).GetTableOfContents2(secCtxt, libName, lang);
					DateTime timeEnd = DateTime.Now;

					if (bTrace)
					{
						//Dump input XML
						XmlElement mainNode = null;
						XmlDocument xmlDoc = GetXmlDoc("GetTableOfContents2", out mainNode, true);
						SerializeParam(mainNode, "libName", libName);
						SerializeParam(mainNode, "lang", lang);
						DumpXML(xmlDoc, true);

						//Dump return values XML
						XmlDocument xmlDoc1 = GetXmlDoc("GetTableOfContents2", out mainNode, false);

						TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
						SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

						XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(TableOfContents));
						StringWriter stringWriter = new StringWriter();
						XmlWriterSettings settings = new XmlWriterSettings();
						settings.OmitXmlDeclaration = true;
						XmlWriter writer = XmlWriter.Create(stringWriter, settings);
						serializer.Serialize(writer, rc);
						writer.Close();
						stringWriter.Close();
						XmlDocument returnDoc = new XmlDocument();
						returnDoc.LoadXml(stringWriter.ToString());
						SerializeComplexParam(mainNode, returnDoc);
						DumpXML(xmlDoc1, false);
					}
				}
				catch
				{
					return null;
				}

				//Update cache...
				if (rc != null && CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					// A fresh ticket is taken right before writing, so a library that went stale
					// during the fetch is not updated. The library is released either way.
					updateTicket = CacheManager.CheckLibraryRevision(secCtxt, library);
					if (updateTicket != null && CacheManager.IsLibraryRevisionValid(updateTicket, library) == true)
					{
						try
						{
							// Only the first library entry of the reply is stored. The categories
							// and families are stored for this language only.
							library.FromClient(rc.Libraries[0]);
							library.Categories.FromClient(lang, rc.Categories, true);
							library.Families.FromClient(lang, rc.Families, true);
						}
						finally
						{
							CacheManager.ReleaseLibrary(library);
						}
					}
					else
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				return rc;
			}
		}

		//Summary
		// Check for up to date publish (update catalog and publish all ...)
		// Caller - ServerTOCCache
		public static int NeedsUpdate(SecurityContext secCtxt, string libName)
		{
			using (Log log = new Log("ContentServiceMethods::NeedsUpdate", libName))
			{
				//Main
				DateTime timeStart = DateTime.Now;
				int rc = ProviderInterface(secCtxt).NeedsUpdate(secCtxt, libName);
				DateTime timeEnd = DateTime.Now;

				//Trace return values
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("NeedsUpdate", out mainNode, true);
					SerializeParam(mainNode, "libName", libName);
					DumpXML(xmlDoc, true);

					//Dump return values XML
					XmlDocument xmlDoc1 = GetXmlDoc("NeedsUpdate", out mainNode, false);

					TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
					SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

					SerializeParam(mainNode, "NeedsUpdate", rc.ToString());
					DumpXML(xmlDoc1, false);
				}

				return rc;
			}
		}

		//Summary
		// Return the TOC for a given library.
		public static string GetTOC2(SecurityContext secCtxt, string libName, string strLocale, string strIconsFolder, out string strRevisionId, out bool bReadOnly)
		{
			using (Log log = new Log("ContentServiceMethods::GetTOC2", ""))
			{
				//Check cache if we have a valid full XML copy on hand.
				string rc = null;
				LibraryInfo libInfo = null;

				strRevisionId = "";
				bReadOnly = false;
				Library[] libCheck = new Library[1];

				TableOfContents tempToc = null;
				LibraryList libraryList;
				if (CacheManager.GetLibraryList(secCtxt, out libraryList) == true)
				{
					try
					{
						// The TOC cache is used only when the library is cached and its revision
						// is current. Until then libCheck[0] stays null, and that null array is
						// also the key the TOC is saved under later.
						if (CacheManager.GetLibrary(secCtxt, libName, out libCheck[0]) == true && CacheManager.CheckLibraryRevision(secCtxt, libCheck[0]) != null)
						{
							//This is just here to set the ReadOnly flag.
							if (libCheck[0].ToClient(out libInfo) == false)
							{
								libInfo = GetLibraryInfo(secCtxt, libName);
							}

							// ReadOnly is taken from cache, or from GetLibraryInfo when the cache
							// cannot produce it. If GetLibraryInfo returns null, this throws, and
							// the empty catch below sends the call down the remote path.
							bReadOnly = libInfo.ReadOnly;
							strRevisionId = libInfo.RevisionId.ToString();

							//Load cached document
							rc = libraryList.TocCache.Load(libCheck, strLocale);
							if (String.IsNullOrEmpty(rc) == false)
							{
								return rc; //Performance path
							}
						}
					}
					catch
					{
					}
					finally
					{
						CacheManager.ReleaseLibrary(libCheck[0]);
						CacheManager.ReleaseLibraryList(libraryList);
					}
				}

				//Load remote document
				if (libInfo == null)
				{
					// The provider is asked directly here, skipping the cache lookup in
					// GetLibraryInfo. A null reply is left to the null check below.
					libInfo = ProviderInterface(secCtxt).GetLibraryInfo(secCtxt, libName);
					if (libInfo != null)
					{
						bReadOnly = libInfo.ReadOnly;
						strRevisionId = libInfo.RevisionId.ToString();
					}
				}

				if (libInfo == null)
				{
					throw new Exception("GetTOC2");
				}

				tempToc = GetTableOfContents2(secCtxt, libName, strLocale);
				if (tempToc == null)
				{
					throw new Exception("GetTOC2");
				}

				// BriefLibraryInfo is used as a value here: its fields are set straight on the
				// array element without creating it first. ID 0 marks the single library in this
				// table.
				BriefLibraryInfo[] referredLibraries = new BriefLibraryInfo[1];
				referredLibraries[0].LibraryId = libInfo.LibraryId;
				referredLibraries[0].Language = strLocale;
				referredLibraries[0].ID = 0;
				referredLibraries[0].Icon = libInfo.Icon;
				referredLibraries[0].ReadOnly = libInfo.ReadOnly;
				referredLibraries[0].DisplayName = libInfo.DisplayName;
				rc = Conversion.GetTocXmlDoc(secCtxt, tempToc, referredLibraries, strLocale).OuterXml;

				//Update cache
				if (CacheManager.GetLibraryList(secCtxt, out libraryList) == true)
				{
					// libCheck[0] is the library from the first lookup. It is still set after
					// ReleaseLibrary, and the save is keyed on it even if that lookup failed.
					libraryList.TocCache.Save(libCheck, strLocale, rc);
					CacheManager.ReleaseLibraryList(libraryList);
				}

				return rc;
			}
		}

		//Summary
		// Return the TOC for a list of merged libraries as XML
		// Caller - Client
		// Description
		//    The returned string is a compressed XML document containing a table of contents
		//    made up of categories and families from all the given libraries.If a family or
		//    category occurs in more than one library a single copy will be present since duplicates
		//    will be merged.In this case a single family will be present there will be two
		//    instances of TOCFamilyPath pointing at their respective locations with a CategoryRef
		//    in each pointing at the corresponding family.
		// Called by the IconSvrX socket interface
		public static string GetMergedTableOfContents(SecurityContext secCtxt, string lang, BriefLibraryInfo[] libInfo, string strIconsFolder)
		{
			using (Log log = new Log("ContentServiceMethods::GetMergedTableOfContents", ""))
			{
				// An empty library list gives an empty string, not an exception.
				if (libInfo.Length == 0)
				{
					return "";
				}

				//Check cache
				TableOfContents rc = null;
				string tempRc = "";

				//The families may be in different libraries.
				List<TableOfContents> tocs = new List<TableOfContents>();
				List<Library> libraryListCheck = new List<Library>();

				LibraryList libraryList;
				if (CacheManager.GetLibraryList(secCtxt, out libraryList) == true)
				{
					try
					{
						libraryList.BeginUpdate();

						List<long> newLibs = new List<long>();
						foreach (BriefLibraryInfo briefInfo in libInfo)
						{
							// Libraries are matched by their GUID. Unknown ones are collected by
							// their numeric ID and loaded through the knowledge library API. Known
							// ones are kept only if their revision is still current.
							Library tempLibraryEntry = libraryList.FindLibraryByGuid(briefInfo.LibraryId);
							if (tempLibraryEntry == null)
							{
								newLibs.Add(briefInfo.ID); //It's not in the cache. We'll try to retrieve it...
							}
							else if (CacheManager.CheckLibraryRevision(secCtxt, tempLibraryEntry) != null)
							{
								libraryListCheck.Add(tempLibraryEntry);
							}
						}

						if (newLibs.Count > 0)
						{
							//Get these from the old API. There shouldn't be too many, and we won't cache
							KnowledgeLibrary.KnowledgeLibrary[] libResult = KnowledgeLibrary.KnowledgeLibraryServiceMethods.FindKnowledgeLibrariesByIds(secCtxt, newLibs.ToArray());
							foreach (KnowledgeLibrary.KnowledgeLibrary kl in libResult)
							{
								//Find the library in the linked list, or create a new object if we don't have it.
								if (kl.Id != -1)
								{
									Library storedLib = libraryList.FindLibraryByGuid(kl.LibraryGuid);
									if (storedLib == null)
									{
										storedLib = libraryList.CreateObject(Library.GetKeyFromClient(kl));
										libraryList.Add(storedLib);
									}

									//Cache the data
									storedLib.FromClient(kl);
									libraryListCheck.Add(storedLib);
								}
							}
						}


						libraryList.EndUpdate();

						//Check for cached file. We want to load this last so as to avoid discarding our update above on libraries
						tempRc = libraryList.TocCache.Load(libraryListCheck.ToArray(), lang);
						if (String.IsNullOrEmpty(tempRc) == false)
						{
							return tempRc; //Performance path
						}
					}
					finally
					{
						CacheManager.ReleaseLibraryList(libraryList);
					}

					//Fetch remote data.
					foreach (Library lib in libraryListCheck)
					{
						//Get data
						TableOfContents toc = GetTableOfContents2(secCtxt, lib.LibraryName, lang);
						if (toc != null)
						{
							tocs.Add(toc);
						}
					}

					//This code has a bug where if all of the log file TOC results are bad, it won't retry and instead allows us to use the default stream file.
					//Because of this code we want to return null instead. The better way to fix this would be to retry on multipart TOC. Until then...
					if (tocs.Count == 0)
					{
						return "";
					}
					rc = MergeToc(tocs);
					if (rc == null)
					{
						return "";
					}
				}
				else
				{
					//Fetch from remote completely.
					int nLibCount = libInfo.Length;
					long[] libIds = new long[nLibCount]; // ID ADMS
					for (int i = 0; i < nLibCount; ++i)
						libIds[i] = libInfo[i].ID;

					DateTime timeStart = DateTime.Now;
					rc = ProviderInterface(secCtxt).GetMergedTableOfContents(secCtxt, lang, libIds);
					DateTime timeEnd = DateTime.Now;

					if (bTrace)
					{
						//Dump input XML
						XmlElement mainNode = null;
						XmlDocument xmlDoc = GetXmlDoc("GetMergedTableOfContents", out mainNode, true);
						SerializeParam(mainNode, "lang", lang);

						XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(long[]));
						StringWriter stringWriter = new StringWriter();
						XmlWriterSettings settings = new XmlWriterSettings();
						settings.OmitXmlDeclaration = true;
						XmlWriter writer = XmlWriter.Create(stringWriter, settings);
						serializer.Serialize(writer, libIds);
						writer.Close();
						stringWriter.Close();
						XmlDocument returnDoc = new XmlDocument();
						returnDoc.LoadXml(stringWriter.ToString());
						SerializeComplexParam(mainNode, returnDoc);
						DumpXML(xmlDoc, true);

						//Dump return values XML
						XmlDocument xmlDoc1 = GetXmlDoc("GetMergedTableOfContents", out mainNode, false);

						TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
						SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

						XmlSerializer serializer1 = new System.Xml.Serialization.XmlSerializer(typeof(TableOfContents));
						stringWriter = new StringWriter();
						writer = XmlWriter.Create(stringWriter, settings);
						serializer1.Serialize(writer, rc);
						writer.Close();
						stringWriter.Close();
						returnDoc = new XmlDocument();
						returnDoc.LoadXml(stringWriter.ToString());
						SerializeComplexParam(mainNode, returnDoc);
						DumpXML(xmlDoc1, false);
					}
				}

				tempRc = Conversion.GetTocXmlDoc(secCtxt, rc, libInfo, lang).OuterXml;

				//Update cache
				if (CacheManager.GetLibraryList(secCtxt, out libraryList) == true)
				{
					libraryList.TocCache.Save(libraryListCheck.ToArray(), lang, tempRc);
					CacheManager.ReleaseLibraryList(libraryList);
				}

				return tempRc;
			}
		}

		//Summary
		// Make a single table of contents out of several.
		internal static TableOfContents MergeToc(List<TableOfContents> tocs)
		{
			Dictionary<Guid, TOCLibrary> libs = new Dictionary<Guid, TOCLibrary>();
			Dictionary<Guid, TOCFamily> fams = new Dictionary<Guid, TOCFamily>();
			Dictionary<Guid, TOCCategory> cats = new Dictionary<Guid, TOCCategory>();
			foreach (TableOfContents toc in tocs)
			{
				foreach (TOCLibrary lib in toc.Libraries)
				{
					if (!libs.ContainsKey(lib.InternalName))
					{
						libs.Add(lib.InternalName, lib);
					}
				}

				if (toc.Families != null)
				{
					foreach (TOCFamily fam in toc.Families)
					{
						if (!fams.ContainsKey(fam.InternalName))
						{
							fams.Add(fam.InternalName, fam);
						}
						else
						{
							TOCFamily keptFam = fams[fam.InternalName];
							// For a duplicate family the newer LastModifiedTime replaces the kept
							// copy only in two cases: the kept copy has no source, or both have a
							// source and the kept copy's source is not the library of the current
							// table. Both times must parse as dates, or DateTime.Parse throws.
							bool mayReplace = false;
							if (keptFam.FromSource == System.Guid.Empty)
							{
								mayReplace = true;
							}
							else if (fam.FromSource != System.Guid.Empty && keptFam.FromSource != toc.Libraries[0].InternalName)
							{
								mayReplace = true;
							}

							if (mayReplace && DateTime.Parse(fam.LastModifiedTime) > DateTime.Parse(keptFam.LastModifiedTime))
							{
								fams[fam.InternalName] = fam;
							}
						}
					}
				}

				if (toc.Categories != null)
				{
					MergeCategories(cats, toc.Categories);
				}
			}

			TableOfContents tmpToc = new TableOfContents();
			tmpToc.Libraries = new TOCLibrary[libs.Values.Count];
			int index = 0;
			foreach (TOCLibrary lib in libs.Values)
			{
				tmpToc.Libraries[index++] = lib;
			}

			//Create a list of top-less categories
			Dictionary<Guid, TOCCategory> topLessCat = new Dictionary<Guid, TOCCategory>();
			List<TOCCategory> addedCategories = new List<TOCCategory>();
			// A category starts as top-level and is dropped from topLessCat once it appears as a
			// subcategory of any merged category. What remains becomes the root list.
			foreach (KeyValuePair<Guid, TOCCategory> varItem in cats)
			{
				topLessCat.Add(varItem.Key, varItem.Value);
			}
			addedCategories.AddRange(cats.Values);

			foreach (TOCCategory cat in addedCategories)
			{
				if (cat.SubCategories != null && cat.SubCategories.Length != 0)
				{
					for (int i = 0; i < cat.SubCategories.Length; i++)
					{
						TOCCategory subCategory = cat.SubCategories[i];
						// Each child reference is replaced with the merged instance of that
						// category, so the tree points at a single merged copy. This requires
						// every subcategory to be present in cats; MergeCategories recursing into
						// subcategories makes sure of that.
						cat.SubCategories[i] = cats[subCategory.InternalName];
						if (topLessCat.ContainsKey(subCategory.InternalName))
						{
							topLessCat.Remove(subCategory.InternalName);
						}
					}
				}
			}

			index = 0;
			tmpToc.Categories = new TOCCategory[topLessCat.Values.Count];
			foreach (TOCCategory cat in topLessCat.Values)
			{
				tmpToc.Categories[index++] = cat;
			}

			index = 0;
			tmpToc.Families = new TOCFamily[fams.Values.Count];
			foreach (TOCFamily fam in fams.Values)
			{
				tmpToc.Families[index++] = fam;
			}

			return tmpToc;
		}

		//Summary
		// Recursive method for merging categories
		private static void MergeCategories(Dictionary<Guid, TOCCategory> categories, TOCCategory[] newCategories)
		{
			foreach (TOCCategory newCategory in newCategories)
			{
				if (!categories.ContainsKey(newCategory.InternalName))
				{
					categories.Add(newCategory.InternalName, newCategory);
				}
				else
				{
					TOCCategory preExistingCategory = categories[newCategory.InternalName];
					// Family references are combined by internal name. Existing references are
					// added first, so on a clash the existing one is kept. A Hashtable does not
					// preserve order, so the order of the merged list is not defined.
					Hashtable famsHolder = new Hashtable();

					if (preExistingCategory.Families != null)
					{
						foreach (TOCFamilyRef family in preExistingCategory.Families)
						{
							famsHolder.Add(family.InternalName, family);
						}
					}
					if (newCategory.Families != null)
					{
						foreach (TOCFamilyRef family in newCategory.Families)
						{
							if (!famsHolder.ContainsKey(family.InternalName))
							{
								famsHolder.Add(family.InternalName, family);
							}
						}
					}
					preExistingCategory.Families = new TOCFamilyRef[famsHolder.Values.Count];
					int index = 0;
					foreach (TOCFamilyRef family in famsHolder.Values)
					{
						preExistingCategory.Families[index++] = family;
					}

					int subCategoriesSize = 0;
					if (preExistingCategory.SubCategories != null)
					{
						subCategoriesSize += preExistingCategory.SubCategories.Length;
					}
					if (newCategory.SubCategories != null)
					{
						subCategoriesSize += newCategory.SubCategories.Length;
					}
					System.DateTime date1, date2;
					// A missing VersionTime counts as the current time. This lets an unversioned
					// category win against a dated one, and a newer dated category replace the
					// existing entry.
					if (preExistingCategory.VersionTime == null)
						date1 = DateTime.Now;
					else
						date1 = DateTime.Parse(preExistingCategory.VersionTime);

					if (newCategory.VersionTime == null)
						date2 = DateTime.Now;
					else
						date2 = DateTime.Parse(newCategory.VersionTime);

					// When the new category wins, it takes the already merged family list before
					// it replaces the entry. Otherwise the references merged above would be lost.
					if (date2 > date1)
					{
						newCategory.Families = preExistingCategory.Families;
						categories[newCategory.InternalName] = newCategory;
					}

					// Subcategories are combined by internal name. Entries added later overwrite
					// earlier ones, so on a clash the new table's subcategory wins. The result is
					// assigned to whichever instance now sits in the dictionary.
					Hashtable subCatHolder = new Hashtable(subCategoriesSize);
					if (preExistingCategory.SubCategories != null)
					{
						foreach (TOCCategory category in preExistingCategory.SubCategories)
						{
							subCatHolder[category.InternalName] = category;
						}
					}
					if (newCategory.SubCategories != null)
					{
						foreach (TOCCategory category in newCategory.SubCategories)
						{
							subCatHolder[category.InternalName] = category;
						}
					}
					TOCCategory[] subCategories = new TOCCategory[subCatHolder.Values.Count];
					index = 0;
					foreach (TOCCategory category in subCatHolder.Values)
					{
						subCategories[index++] = category;
					}
					categories[newCategory.InternalName].SubCategories = subCategories;
				}

				// Recursion uses the new table's subcategories even when the new category lost the
				// date comparison, so every nested category is registered in the dictionary.
				if (newCategory.SubCategories != null && newCategory.SubCategories.Length != 0)
				{
					MergeCategories(categories, newCategory.SubCategories);
				}
			}
		}

		//Summary
		// Fill a hash with all the stringified category guids given a list
		// of categories
		public static bool ConsolidateCategoriesForLibrary(ArrayList alLibs, TOCCategory[] cats, ref ArrayList[] strCategoryIds)
		{
			int index = 0;
			foreach (TOCCategory cat in cats)
			{
				// The library list gives the bucket index. If a category's library is missing from
				// alLibs, IndexOf returns -1 and indexing the array throws.
				index = alLibs.IndexOf(cat.Library);
				if (!cat.Hidden)
				{
					strCategoryIds[index].Add(cat.InternalName.ToString());
				}
				if (cat.SubCategories != null)
				{
					ConsolidateCategoriesForLibrary(alLibs, cat.SubCategories, ref strCategoryIds);
				}
			}
			return true;
		}

		//Summary
		// Gets a list of category icons for a single library
		public static bool DownloadCategoryIcons(SecurityContext secCtxt, string strLibraryId, string[] strCategoryIds, string strLocalPath)
		{
			using (Log log = new Log("ContentServiceMethods::DownloadCategoryIconsPublic", strLibraryId))
			{
				ArrayList aCats = new ArrayList(strCategoryIds.Length);
				aCats.AddRange(strCategoryIds);

				return DownloadCategoryIcons(secCtxt, strLibraryId, aCats, strLocalPath);
			}
		}

		//Summary
		// Gets a list of category icons for a single library (for public consumption)
		// strCategoryIds is updated to include valid category IDs for icons we are not downloading.
		// strLocalPath specifies where to store the icon files
		private static bool DownloadCategoryIcons(SecurityContext secCtxt, string libName, ArrayList strCategoryIds, string strLocalPath)
		{
			using (Log log = new Log("ContentServiceMethods::DownloadCategoryIcons", ""))
			{
				//No local path. It's possible a call to this fails then, because this may mean the caller has no way to cache the resulting values.
				if (String.IsNullOrEmpty(strLocalPath))
				{
					return false;
				}

				//Remove anything we're planning to fetch from the list if its already present in the file system.
				for (int i = strCategoryIds.Count - 1; i >= 0; i--)
				{
					if (File.Exists(Path.Combine(strLocalPath, strCategoryIds[i] + ".ico")))
					{
						strCategoryIds.RemoveAt(i);
					}
				}

				if (strCategoryIds.Count == 0)
				{
					return true;
				}

				//Check cache
				List<Guid> categoriesToFetch = new List<Guid>();
				Library library;
				CacheUpdateTicket updateTicket = null;

				if (CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					try
					{
						Guid[] catIds = new Guid[strCategoryIds.Count];
						for (int i = 0; i < strCategoryIds.Count; i++)
						{
							catIds[i] = new Guid(strCategoryIds[i].ToString());
						}

						Cache.Objects.CategoryIcon[] cicons;
						updateTicket = CacheManager.CheckCategoryIconRevisions(secCtxt, library, catIds, out cicons);
						if (updateTicket == null)
						{
							//Library error
							return false;
						}

						for (int i = 0; i < cicons.Length; i++)
						{
							//If the revision is present and the content is present, save it. Otherwise retrieve later...
							if (cicons[i] == null || cicons[i].SaveIcon(strLocalPath) == false)
							{
								//retrieved icons needs to be added to the list
								categoriesToFetch.Add(new Guid(strCategoryIds[i].ToString()));
							}
						}

						//If we had everything cached, return here.
						if (categoriesToFetch.Count == 0)
						{
							return true;
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				//Add all the icons to fetch if we had no cache
				if (categoriesToFetch.Count == 0)
				{
					foreach (string id in strCategoryIds)
					{
						categoriesToFetch.Add(new Guid(id));
					}
				}

				//Fetch remote data
				CategoryIcon[] iconResult;
				iconResult = ProviderInterface(secCtxt).FindCategoryIcons(secCtxt, libName, categoriesToFetch.ToArray());

				//Now remove any element in categoriesToFetch which is not present in remote fetch
				for (int i = iconResult.Length - 1; i >= 0; i--)
				{
					if (iconResult[i].Id < 0) //Invalid
					{
						categoriesToFetch.RemoveAt(i);
					}
				}

				//If we fetched remote icons, update the cache
				if (categoriesToFetch.Count > 0 && CacheManager.GetLibrary(secCtxt, libName, out library) == true)
				{
					//Update cache
					library.Categories.CategoryIcons.BeginUpdate();

					Cache.Objects.CategoryIcon[] cachedIcons;
					if (CacheManager.IsCategoryIconRevisionsValid(categoriesToFetch.ToArray(), library, updateTicket, out cachedIcons) == true)
					{
						//If we need to fetch, and it's valid in cache, update. If it was present before we updated it then the next fetch would
						//have been found in the previous code block for cache checking.
						int srcIndex, dstIndex;
						// This uses the same paired indexes as FindCategoryIcons, but each step is
						// wrapped so a failure does not stop the rest.
						for (srcIndex = 0, dstIndex = 0; srcIndex < iconResult.Length; srcIndex++)
						{
							try
							{
								if (iconResult[srcIndex].Id != -1)
								{
									if (cachedIcons[dstIndex].IsIconValid(iconResult[srcIndex]) == false)
										cachedIcons[dstIndex].FromClient(iconResult[srcIndex]);
									dstIndex++;
								}
							}
							catch
							{
							}
						}
					}

					library.Categories.CategoryIcons.EndUpdate();
					CacheManager.ReleaseLibrary(library);
				}

				foreach (CategoryIcon ici in iconResult)
				{
					FileStream newFile = null;
					BinaryWriter writer = null;
					try
					{
						// CreateNew never overwrites an existing file. An invalid icon still gets
						// an empty .ico file, which keeps the file-system check above from
						// fetching it again.
						newFile = new FileStream(Path.Combine(strLocalPath, ici.InternalName.ToString() + ".ico"), FileMode.CreateNew);
						if (ici.Id != -1)
						{
							writer = new BinaryWriter(newFile);
							writer.Write(ici.Icon);
						}
					}
					catch
					{
					}
					if (writer != null)
						writer.Close();
					if (newFile != null)
						newFile.Close();
				}
				return true;
			}
		}

		//Summary
		//Returns all guids to all dirty families in the library
		public static Family[] GetAllDirtyFamilies(SecurityContext secCtxt, string libraryName)
		{
			using (Log log = new Log("ContentServiceMethods::GetAllDirtyFamilies", libraryName))
			{
				//Main
				DateTime timeStart = DateTime.Now;
				Family[] rc = ProviderInterface(secCtxt).GetAllDirtyFamilies(secCtxt, libraryName);
				DateTime timeEnd = DateTime.Now;

				//Trace return values
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("GetAllDirtyFamilies", out mainNode, true);
					SerializeParam(mainNode, "libraryName", libraryName);
					DumpXML(xmlDoc, true);

					//Dump return values XML
					XmlDocument xmlDoc1 = GetXmlDoc("GetAllDirtyFamilies", out mainNode, false);

					TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
					SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Family[]));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, rc);
					writer.Close();
					stringWriter.Close();
					XmlDocument returnDoc = new XmlDocument();
					returnDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, returnDoc);
					DumpXML(xmlDoc1, false);
				}

				return rc;
			}
		}

		public static bool ConsolidateCategoriesForSpecificLibrary(TOCCategory[] categories, ref ArrayList strCategoryIds)
		{
			foreach (TOCCategory cat in categories)
			{
				if (!cat.Hidden)
				{
					strCategoryIds.Add(cat.InternalName.ToString());
				}
				if (cat.SubCategories != null)
				{
					ConsolidateCategoriesForSpecificLibrary(cat.SubCategories, ref strCategoryIds);
				}
			}
			return true;
		}

		public static DerivedFamilyLink GetDerivedFamilyLink(SecurityContext secCtx, string libraryName, string familyGuid)
		{
			using (Log log = new Log("ContentServiceMethods::GetDerivedFamilyLink", libraryName + "-" + familyGuid))
			{
				DerivedFamilyLink[] rc = null;
				Guid famGuid = new Guid(familyGuid);

				//Check cache first, otherwise retrieve from remote.
				Library library;
				Cache.Objects.Family family;
				CacheUpdateTicket updateTicket = null;
				if (CacheManager.GetLibrary(secCtx, libraryName, out library) == true)
				{
					try
					{
						updateTicket = CacheManager.CheckFamilyRevision(secCtx, library, famGuid, out family);
						if (updateTicket == null)
						{
							return null;
						}

						//Retrieve from cache
						DerivedFamilyLink rcCached;
						if (family != null && family.ToClient(out rcCached) == true)
						{
							return rcCached;
						}
					}
					finally
					{
						CacheManager.ReleaseLibrary(library);
					}
				}

				try
				{
					DateTime timeStart = DateTime.Now;
					rc = ProviderInterface(secCtx).GetDerivedFamilyLinksByFamilyMonikers(secCtx, libraryName, new Guid[1] { famGuid });
					DateTime timeEnd = DateTime.Now;

					if (bTrace)
					{
						//Dump input XML
						XmlElement mainNode = null;
						XmlDocument xmlDoc = GetXmlDoc("GetDerivedFamilyLinksByFamilyMonikers", out mainNode, true);
						SerializeParam(mainNode, "libraryName", libraryName);
						SerializeParam(mainNode, "famGuid", famGuid.ToString());
						DumpXML(xmlDoc, true);

						//Dump return values XML
						XmlDocument xmlDoc1 = GetXmlDoc("GetDerivedFamilyLinksByFamilyMonikers", out mainNode, false);

						TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
						SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

						XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(DerivedFamilyLink[]));
						StringWriter stringWriter = new StringWriter();
						XmlWriterSettings settings = new XmlWriterSettings();
						settings.OmitXmlDeclaration = true;
						XmlWriter writer = XmlWriter.Create(stringWriter, settings);
						serializer.Serialize(writer, rc);
						writer.Close();
						stringWriter.Close();
						XmlDocument returnDoc = new XmlDocument();
						returnDoc.LoadXml(stringWriter.ToString());
						SerializeComplexParam(mainNode, returnDoc);
						DumpXML(xmlDoc1, false);
					}
				}
				catch
				{
					// A failed call caches nothing, so the next call asks again.
					return null;
				}

				//Update cache if the revision is still valid.
				if (CacheManager.GetLibrary(secCtx, libraryName, out library) == true)
				{
					if (CacheManager.IsFamilyRevisionValid(famGuid, library, updateTicket, out family) == true)
					{
						DerivedFamilyLink tmpRc;
						// A missing link is cached as an empty placeholder, so the next call is
						// answered from cache instead of the provider. The library is released on
						// every path here.
						if (rc == null || rc.Length < 1)
						{
							tmpRc = new DerivedFamilyLink();
							tmpRc.SrcLibrary = System.Guid.Empty;
							tmpRc.SrcLibrarySpecified = false;
						}
						else
						{
							tmpRc = rc[0];
						}

						family.FromClient(tmpRc);
					}

					CacheManager.ReleaseLibrary(library);
				}

				if (rc == null || rc.Length < 1)
				{
					return null;
				}
				return rc[0];
			}
		}

		public static bool UpdateDerivedFamilyLink(SecurityContext secCtx, string libraryName, string familyGuid, long srcLibID, string srcRevision, bool active)
		{
			using (Log log = new Log("ContentServiceMethods::UpdateDerivedFamilyLink", libraryName + " " + familyGuid))
			{
				Guid famGUID = new Guid(familyGuid);
				// Both strings must be GUIDs, or the constructor throws before the provider is
				// called.
				Guid srcRevisionGUID = new Guid(srcRevision);

				DateTime timeStart = DateTime.Now;
				DerivedFamilyLink rc = ProviderInterface(secCtx).UpdateDerivedFamilyLink(secCtx, libraryName, famGUID, srcLibID, srcRevisionGUID, active);
				DateTime timeEnd = DateTime.Now;

				//Trace return values
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("UpdateDerivedFamilyLink", out mainNode, true);
					SerializeParam(mainNode, "libraryName", libraryName);
					SerializeParam(mainNode, "famGUID", famGUID.ToString());
					SerializeParam(mainNode, "srcLibID", srcLibID.ToString());
					SerializeParam(mainNode, "srcRevisionGUID", srcRevisionGUID.ToString());
					SerializeParam(mainNode, "active", active ? "true" : "false");
					DumpXML(xmlDoc, true);

					//Dump return values XML
					XmlDocument xmlDoc1 = GetXmlDoc("UpdateDerivedFamilyLink", out mainNode, false);

					TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
					SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(DerivedFamilyLink));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, rc);
					writer.Close();
					stringWriter.Close();
					XmlDocument returnDoc = new XmlDocument();
					returnDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, returnDoc);
					DumpXML(xmlDoc1, false);
				}

				//Invalidate cache.
				CacheManager.InvalidateLibrary(secCtx, libraryName);

				return (rc != null);
			}
		}

		public static CategoryParameterValue[] GetFamilyRowCatParams(SecurityContext secCtx, string libraryName, Guid[] familyMonikers, string[] rowIds, Guid[] paramMonikers, string language)
		{

			using (Log log = new Log("ContentServiceMethods::GetFamilyRowCatParams", libraryName))
			{
				//Main
				DateTime timeStart = DateTime.Now;
				CategoryParameterValue[] rc = ProviderInterface(secCtx).GetFamilyRowCatParams(secCtx, libraryName, familyMonikers, rowIds, paramMonikers, language);
				DateTime timeEnd = DateTime.Now;

				//Trace return values
				if (bTrace)
				{
					//Dump input XML
					XmlElement mainNode = null;
					XmlDocument xmlDoc = GetXmlDoc("GetFamilyRowCatParams", out mainNode, true);

					GetFamilyRowCatParamsSerialize tempData = new GetFamilyRowCatParamsSerialize();
					tempData.libraryName = libraryName;
					tempData.familyMonikers = familyMonikers;
					tempData.rowIds = rowIds;
					tempData.paramMonikers = paramMonikers;
					tempData.language = language;

					XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(GetFamilyRowCatParamsSerialize));
					StringWriter stringWriter = new StringWriter();
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = true;
					XmlWriter writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, tempData);
					writer.Close();
					stringWriter.Close();
					XmlDocument returnDoc = new XmlDocument();
					returnDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, returnDoc);
					DumpXML(xmlDoc, true);

					//Dump return values XML
					XmlDocument xmlDoc1 = GetXmlDoc("GetFamilyRowCatParams", out mainNode, false);

					TimeSpan total = timeEnd.TimeOfDay.Subtract(timeStart.TimeOfDay);
					SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

					serializer = new System.Xml.Serialization.XmlSerializer(typeof(CategoryParameterValue[]));
					stringWriter = new StringWriter();
					writer = XmlWriter.Create(stringWriter, settings);
					serializer.Serialize(writer, rc);
					writer.Close();
					stringWriter.Close();
					returnDoc = new XmlDocument();
					returnDoc.LoadXml(stringWriter.ToString());
					SerializeComplexParam(mainNode, returnDoc);
					DumpXML(xmlDoc1, false);
				}

				return rc;
			}
		}

		public class GetFamilyRowCatParamsSerialize
		{
			public string libraryName;
			public string language;
			public Guid[] familyMonikers;
			public Guid[] paramMonikers;
			public string[] rowIds;
		}

		#region Trace methods
		private static XmlDocument GetXmlDoc(string methodName, out XmlElement mainNode, bool isInputXML)
		{
			XmlDocument xmlDoc = new XmlDocument();
			// Input and output dumps differ only in their root element name. Both hold a Method
			// element naming the call.
			mainNode = xmlDoc.CreateElement(isInputXML ? "InServerXML" : "OutServerXML");
			xmlDoc.AppendChild(mainNode);
			XmlElement methodNode = xmlDoc.CreateElement("Method");
			methodNode.SetAttribute("Name", methodName);
			mainNode.AppendChild(methodNode); // <Method Name = "FindCategoryIcons"> ... </Method>
			return xmlDoc;
		}

		private static void SerializeComplexParam(XmlElement mainNode, XmlDocument xml)
		{
			XmlElement paramNode = mainNode.OwnerDocument.CreateElement("ComplexParameters");
			paramNode.InnerXml = xml.InnerXml; // <ComplexParameters> ... </ComplexParameters>
			mainNode.AppendChild(paramNode);
		}

		private static void SerializeParam(XmlElement mainNode, string attribute, string value)
		{
			// Each simple parameter becomes its own element with a single attribute, so repeated
			// names do not collide.
			XmlElement paramNode = mainNode.OwnerDocument.CreateElement("Parameter");
			paramNode.SetAttribute(attribute, value); // <Parameter libName="aName"> ... </Parameter>
			mainNode.AppendChild(paramNode);
		}

		private static void DumpXML(XmlDocument xmlDoc, bool isInputXML)
		{
			// The directory check runs only while the counter is 1, which keeps the file-system
			// check off every later dump.
			if (dumpCounter == 1)
			{
				if (!Directory.Exists(dumpPath))
				{
					Directory.CreateDirectory(dumpPath); // Create the trace directory if it's missing
				}
			}
			// Each dump is written as UTF-16 to Input<n>.xml or Output<n>.xml. The folder is
			// created only before the first output is counted, so it must not be deleted while the
			// process runs.
			XmlTextWriter writer = new XmlTextWriter(Path.Combine(dumpPath, (isInputXML ? "Input" : "Output") + dumpCounter + ".xml"), System.Text.Encoding.Unicode);
			xmlDoc.Save(writer);
			writer.Close();
			if (!isInputXML)
				dumpCounter++;
		}

		private static void DumpOutputXMLWithTimeOnly(string methodName, DateTime startTime, DateTime endTime)
		{
			XmlElement mainNode = null;
			XmlDocument xmlDoc = GetXmlDoc(methodName, out mainNode, false);
		
			// Only the time of day is compared. A call that spans midnight gives a negative
			// duration, for example 23:59:59.900 to 00:00:00.100 gives about -86399800 ms.
			TimeSpan total = endTime.TimeOfDay.Subtract(startTime.TimeOfDay);
			SerializeParam(mainNode, "Time", total.TotalMilliseconds.ToString());

			DumpXML(xmlDoc, false);
		}

		#endregion

		// Get object by moniker/GUID
		public static Family GetFamilyByMoniker(SecurityContext secCtx, String libName, Guid moniker) {

			return ProviderInterface(secCtx).GetFamilyByMoniker(secCtx, libName, moniker);
		}
		// returns a Family object for given guid
		// moniker : Internal Name of the family
		
		public static string[] GetFamilyPropertyValues(SecurityContext secCtx, String libName, Guid[] familyIds, Guid[] props, String lang)
		{
			using (Log log = new Log("ContentServiceMethods::GetFamilyPropertyValues",libName))
			{
				return ProviderInterface(secCtx).GetFamilyPropertyValues(secCtx, libName, familyIds, props, lang);
			}
		}
		// returns values by matching elements in input arrays
		public static Guid[] GetCategoryParametersByCategory(SecurityContext secCtx, String libName, Guid categoryId, bool allCategoryParameters)
		{
			using (Log log = new Log("ContentServiceMethods::GetCategoryParametersByCategory", libName))
			{
				return ProviderInterface(secCtx).GetCategoryParametersByCategory(secCtx, libName, categoryId, allCategoryParameters);
			}
		}
		// returns category-parameters  by the given category

		public static Guid[] GetCategoryParametersByParameter(SecurityContext secCtx, String libName, Guid parameterId)
		{
			using (Log log = new Log("ContentServiceMethods::GetCategoryParametersByParameter", libName))
			{
				return ProviderInterface(secCtx).GetCategoryParametersByParameter(secCtx, libName, parameterId);
			}
		}
		// returns list of category-parameters for given parameter

		public static string[] GetCategoryParameterPropertyValues(SecurityContext secCtx, String libName, Guid[] catParamIds, Guid[] props, String lang)
		{
			using (Log log = new Log("ContentServiceMethods::GetCategoryParameterPropertyValues", libName))
			{
				return ProviderInterface(secCtx).GetCategoryParameterPropertyValues(secCtx, libName, catParamIds, props, lang);
			}
		}	
		// Values will be returned by matching the variables in the input arrays
		public static Guid[] GetCategoriesByFamily(SecurityContext secCtx, String libName, Guid familyId)
		{
			using (Log log = new Log("ContentServiceMethods::GetCategoriesByFamily", libName))
			{
				return ProviderInterface(secCtx).GetCategoriesByFamily(secCtx, libName, familyId);
			}
		}
		// Values returned by GUID of family

		public static Guid[] GetFamiliesByCategory(SecurityContext secCtx, String libName, Guid categoryId, DBFilter filter)
		{
			using (Log log = new Log("ContentServiceMethods::GetFamiliesByCategory", libName))
			{
				return ProviderInterface(secCtx).GetFamiliesByCategory(secCtx, libName, categoryId, filter);
			}
		}
		// Values returned by GUID of given family

		public static Guid GetParentCategory(SecurityContext secCtx, String libName, Guid categoryId)
		{
			using (Log log = new Log("ContentServiceMethods::GetParentCategory", libName))
			{
				return ProviderInterface(secCtx).GetParentCategory(secCtx, libName, categoryId);
			}
		}
		// returns guid of parent category

		public static Guid[] GetAllFamilies(SecurityContext secCtx, String libName)
		{
			using (Log log = new Log("ContentServiceMethods::GetAllFamilies", libName))
			{
				return ProviderInterface(secCtx).GetAllFamilies(secCtx, libName);
			}
		} // All families as an array of object guid

		public static Guid[] GetCategoryRoots(SecurityContext secCtxt, String libName, DBFilter filter)
		{
			using (Log log = new Log("ContentServiceMethods::GetCategoryRoots", libName))
			{
				return ProviderInterface(secCtxt).GetCategoryRoots(secCtxt, libName, filter);
			}
		}
		// Values returned by object guid

		public static Guid[] GetCategoriesByParent(SecurityContext secCtxt, String libName, Guid ParentCat, bool recursive, DBFilter filter)
		{
			using (Log log = new Log("ContentServiceMethods::GetCategoriesByParent", libName))
			{
				return ProviderInterface(secCtxt).GetCategoriesByParent(secCtxt, libName, ParentCat, recursive, filter);
			}
		}
		// list of categories under a certain parent
		// Values returned by object guid

		public static string[] GetCategoryPropertyValues(SecurityContext secCtxt, String libName, Guid[] CatIds, Guid[] PropIds, String lang)
		{
			using (Log log = new Log("ContentServiceMethods::GetCategoryPropertyValues", libName))
			{
				return ProviderInterface(secCtxt).GetCategoryPropertyValues(secCtxt, libName, CatIds, PropIds, lang);
			}
		}
		// populates value for matching properties as specified in the guid input array

		public static string GetCategoryTreeByFamily(SecurityContext secCtxt, String libName, Guid family, int treeType, String lang)
		{
			using (Log log = new Log("ContentServiceMethods::GetCategoryTreeByFamily", libName))
			{
				return ProviderInterface(secCtxt).GetCategoryTreeByFamily(secCtxt, libName, family, treeType, lang);
			}
		} 
		// Returns Category as xml

		public static void InvalidateCache(SecurityContext secCtx)
		{
			ProviderInterface(secCtx).InvalidateCache(secCtx);
		}

		public static void TryToUpdateRemoteLibs(SecurityContext secCtx, IntPtr hWndForAsyncMsg, string[] libNames)
		{
			ProviderInterface(secCtx).TryToUpdateRemoteLibs(secCtx, hWndForAsyncMsg, libNames);
		}
		// when called, will make an attempt to update remote libraries if needed
		// no value is handed over just attempts
	}

}
