using System;

namespace CCServerProxies.KnowledgeLibrary
{
	/// <summary>
	/// A registered library. Id is the store's number for it; -1 marks a library that was asked
	/// for and is not there.
	/// </summary>
	public class KnowledgeLibrary
	{
		public long Id;
		public string Name;
		public Guid LibraryGuid;
		public DateTime CreateDate;
		public long CreateUserId;
		public string PartitionId;
	}

	/// <summary>
	/// A partition that holds libraries; the current one is active.
	/// </summary>
	public class LibraryPartition
	{
		public string PartitionId;
		public bool IsActive;
	}
}
