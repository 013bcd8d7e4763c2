using System;

namespace ArasES_Models
{
	/// <summary>
	/// A file processor that extracts the text of the files of one vault into Solr.
	/// </summary>
	public class FileProcessor
	{
		public string Id { get; }
		public Uri Url { get; }
		public string VaultId { get; }
		public int MaxInstancePower { get; }
		public int CurrentAgentInstancePower { get; set; }
		public int CurrentFPInstancePower { get; set; }

		/// <summary>
		/// The share of the processor's power that is free.
		/// </summary>
		public double Rate
		{
			// With MaxInstancePower 4 and CurrentFPInstancePower 1, Rate is 0.25; zero or negative
			// maximum gives 0 instead of dividing.
			get { return MaxInstancePower > 0 ? (double)CurrentFPInstancePower / MaxInstancePower : 0; }
		}

		public FileProcessor(string id, string host, string port, string vaultId, int instancePower, long lastUpdate)
		{
			Id = id;
			// A host or port that forms no valid URI makes the Uri constructor throw.
			Url = new Uri(string.Format("http://{0}:{1}/", host, port));
			VaultId = vaultId;
			MaxInstancePower = instancePower;
			CurrentAgentInstancePower = instancePower;
			CurrentFPInstancePower = instancePower;
		}
	}
}
