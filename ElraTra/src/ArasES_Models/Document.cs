using System.Collections.Generic;

namespace ArasES_Models
{
	/// <summary>
	/// An indexed document: the item's ids and the Solr fields to send.
	/// An empty sType marks a root operation.
	/// </summary>
	public class Document
	{
		public string sId { get; set; }
		public string sRootId { get; set; }
		public string sQueueId { get; set; }
		public string sType { get; set; }
		public string sRootType { get; set; }
		public string sVaultId { get; set; }
		public string sFileName { get; set; }
		public string sFilePath { get; set; }
		/// <summary>
		/// Get-only, but the list stays mutable through AddProperty and keeps duplicates and
		/// insertion order.
		/// </summary>
		public List<KeyValuePair<string, object>> lstProperties { get; }

		public Document() : this(string.Empty)
		{
		}

		/// <summary>
		/// Shorter constructors leave sType empty; sVaultId, sFileName and sFilePath stay null.
		/// </summary>
		public Document(string id) : this(id, string.Empty, string.Empty, string.Empty, string.Empty)
		{
		}

		public Document(string id, string rootId, string queueId, string type, string rootType)
		{
			sId = id;
			sRootId = rootId;
			sQueueId = queueId;
			sType = type;
			sRootType = rootType;
			lstProperties = new List<KeyValuePair<string, object>>();
		}

		/// <summary>
		/// Adds one value of a field; a multi-value field repeats its name.
		/// </summary>
		public void AddProperty(string name, object value)
		{
			lstProperties.Add(new KeyValuePair<string, object>(name, value));
		}

		public bool EqualIds(Document document)
		{
			// Only sId is compared, ordinally; a null argument gives false, and two null sIds
			// count as equal.
			return document != null && string.Equals(sId, document.sId);
		}
	}
}
