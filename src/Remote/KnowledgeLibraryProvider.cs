/*
 * Forwards each knowledge library call to the content server through Protocol.Call, naming the
 * KnowledgeLibrary.Interface method by a string. Protocol finds that method by reflection and
 * serializes the arguments by its parameter types, so arguments must be passed in the interface's
 * order. The security context goes only to Protocol.Call, which takes the host from it. The reply
 * comes back as an array with the return value first. A failed server call surfaces as an
 * exception from Protocol.Call, and SetInternalOption alone sends nothing.
 */
using System;
using CCServerProxies.KnowledgeLibrary;
using CCServerProxies.Security;

namespace CCServerProxies.Remote
{
	//Summary
	// The knowledge library service of the content server at the context's RemoteHost: each call is sent
	// to the server, and its answer, or its error as an exception, comes back.
	//
	public class KnowledgeLibraryProvider : KnowledgeLibrary.Interface
	{
		/// <summary>
		/// Returns a new provider typed as the interface; providers hold no fields, so every call
		/// depends only on the context passed to it.
		/// </summary>
		internal static KnowledgeLibrary.Interface Factory()
		{
			return new KnowledgeLibraryProvider();
		}

		public KnowledgeLibrary.KnowledgeLibrary AddKnowledgeLibrary(SecurityContext secCtxt, string libraryName, Guid libraryGuid, string partitionId)
		{
			// Element 0 of the reply is the return value, since Protocol.Call puts it ahead of any
			// out arguments.
			return (KnowledgeLibrary.KnowledgeLibrary)Protocol.Call(secCtxt, typeof(KnowledgeLibrary.Interface), "AddKnowledgeLibrary", libraryName, libraryGuid, partitionId)[0];
		}

		public void DeleteLibraryById(SecurityContext secCtxt, long libraryId)
		{
			// For a void method the reply is read but not used, so only a thrown exception tells
			// the caller that the call failed.
			Protocol.Call(secCtxt, typeof(KnowledgeLibrary.Interface), "DeleteLibraryById", libraryId);
		}

		public void DeleteLibraryByName(SecurityContext secCtxt, string libraryName)
		{
			Protocol.Call(secCtxt, typeof(KnowledgeLibrary.Interface), "DeleteLibraryByName", libraryName);
		}

		public KnowledgeLibrary.KnowledgeLibrary[] GetAllKnowledgeLibraries(SecurityContext secCtxt)
		{
			return (KnowledgeLibrary.KnowledgeLibrary[])Protocol.Call(secCtxt, typeof(KnowledgeLibrary.Interface), "GetAllKnowledgeLibraries")[0];
		}

		public KnowledgeLibrary.KnowledgeLibrary[] FindKnowledgeLibrariesByIds(SecurityContext secCtxt, long[] ids)
		{
			return (KnowledgeLibrary.KnowledgeLibrary[])Protocol.Call(secCtxt, typeof(KnowledgeLibrary.Interface), "FindKnowledgeLibrariesByIds", (object)ids)[0];
		}

		public KnowledgeLibrary.KnowledgeLibrary[] FindKnowledgeLibrariesByNames(SecurityContext secCtxt, string[] libnames)
		{
			// The cast makes the array a single argument; otherwise a string[] would fill the
			// params array itself, and each name would be taken as its own argument.
			return (KnowledgeLibrary.KnowledgeLibrary[])Protocol.Call(secCtxt, typeof(KnowledgeLibrary.Interface), "FindKnowledgeLibrariesByNames", (object)libnames)[0];
		}

		public KnowledgeLibrary.KnowledgeLibrary[] FindKnowledgeLibrariesByPartitionId(SecurityContext secCtxt, string partitionId)
		{
			return (KnowledgeLibrary.KnowledgeLibrary[])Protocol.Call(secCtxt, typeof(KnowledgeLibrary.Interface), "FindKnowledgeLibrariesByPartitionId", partitionId)[0];
		}

		public KnowledgeLibrary.KnowledgeLibrary[] FindKnowledgeLibraries(SecurityContext secCtxt, Guid[] libraryGuids, string partitionId)
		{
			return (KnowledgeLibrary.KnowledgeLibrary[])Protocol.Call(secCtxt, typeof(KnowledgeLibrary.Interface), "FindKnowledgeLibraries", libraryGuids, partitionId)[0];
		}

		public LibraryPartition[] GetAllLibraryPartitions(SecurityContext secCtxt)
		{
			return (LibraryPartition[])Protocol.Call(secCtxt, typeof(KnowledgeLibrary.Interface), "GetAllLibraryPartitions")[0];
		}

		public void AnalyzeDatabase(SecurityContext secCtxt, string libraryName)
		{
			Protocol.Call(secCtxt, typeof(KnowledgeLibrary.Interface), "AnalyzeDatabase", libraryName);
		}

		public void VacuumDatabase(SecurityContext secCtxt, string libraryName)
		{
			Protocol.Call(secCtxt, typeof(KnowledgeLibrary.Interface), "VacuumDatabase", libraryName);
		}

		/// <summary>
		/// There is no security context here, so there is no host to reach; the method returns
		/// false for any key and value.
		/// </summary>
		public bool SetInternalOption(string key, string value)
		{
			// The server's own databases are not set from here.
			return false;
		}

		public void MigrateKnowledgeLibrary(SecurityContext secCtxt, string libraryName)
		{
			Protocol.Call(secCtxt, typeof(KnowledgeLibrary.Interface), "MigrateKnowledgeLibrary", libraryName);
		}
	}
}
