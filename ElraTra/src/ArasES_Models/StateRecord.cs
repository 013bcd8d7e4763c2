using System;

namespace ArasES_Models
{
	/// <summary>
	/// The last dashboard counts of a crawler.
	/// </summary>
	public class StateRecord
	{
		public DateTime? dtLastUpdated { get; set; }
		/// <summary>
		/// When bReset is set, zero counts are written too. Otherwise zero counts are not sent.
		/// </summary>
		public bool bReset { get; set; }
		public int iTotalToProcess { get; set; }
		public int iCurrentlyProcessed { get; set; }
	}
}
