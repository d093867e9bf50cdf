using System;
using CCServerProxies.Security;

namespace CCServerProxies.KnowledgeLibrary
{
	//Summary
	// The knowledge library provider: the desktop one keeps the libraries on this machine, the
	// remote one asks the content server at the context's RemoteHost.
	//
	internal interface Interface
	{
		KnowledgeLibrary AddKnowledgeLibrary(SecurityContext secCtxt, string libraryName, Guid libraryGuid, string partitionId);
		void DeleteLibraryById(SecurityContext secCtxt, long libraryId);
		void DeleteLibraryByName(SecurityContext secCtxt, string libraryName);
		KnowledgeLibrary[] GetAllKnowledgeLibraries(SecurityContext secCtxt);
		KnowledgeLibrary[] FindKnowledgeLibrariesByIds(SecurityContext secCtxt, long[] ids);
		KnowledgeLibrary[] FindKnowledgeLibrariesByNames(SecurityContext secCtxt, string[] libnames);
		KnowledgeLibrary[] FindKnowledgeLibrariesByPartitionId(SecurityContext secCtxt, string partitionId);
		KnowledgeLibrary[] FindKnowledgeLibraries(SecurityContext secCtxt, Guid[] libraryGuids, string partitionId);
		LibraryPartition[] GetAllLibraryPartitions(SecurityContext secCtxt);
		void AnalyzeDatabase(SecurityContext secCtxt, string libraryName);
		void VacuumDatabase(SecurityContext secCtxt, string libraryName);
		bool SetInternalOption(string key, string value);
		void MigrateKnowledgeLibrary(SecurityContext secCtxt, string libraryName);
	}
}
