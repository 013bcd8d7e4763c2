/*
 * Holds one index queue record; the parameterless constructor gives it a fresh id.
 */
using System;

namespace ArasES_Models
{
	/// <summary>
	/// A queue record of the index queue (a Solr document of queue type "QueueRecord").
	/// </summary>
	public class IndexedQueueRecord
	{
		public enum Statuses
		{
			Undefined,
			New,
			NotStarted,
			Pending,
			Preparing,
			InProgress,
			Paused
		}

		public enum OperationTypes
		{
			Undefined,
			Add,
			AddRoot,
			Update,
			Delete,
			DeleteRoot,
			Upgrade,
			RootAdd,
			RootUpdate,
			BranchChange
		}

		public string Id { get; set; }
		public string RootId { get; set; }
		public string RootType { get; set; }
		public string IndexedId { get; set; }
		public string IndexedType { get; set; }
		public string FileTypeId { get; set; }
		public DateTime StartedOn { get; set; }
		public Statuses Status { get; set; }
		/// <summary>
		/// Status and OperationType aren't set by the constructors, so they start as Undefined, the
		/// first member of each enum.
		/// </summary>
		public OperationTypes OperationType { get; set; }

		/// <summary>
		/// The id is a new GUID written as 32 uppercase hex digits with no dashes.
		/// </summary>
		public IndexedQueueRecord() : this(Guid.NewGuid().ToString("N").ToUpperInvariant())
		{
		}

		public IndexedQueueRecord(string id)
		{
			Id = id;
			StartedOn = DateTime.MinValue;
		}
	}
}
