/*
 * Gets a file processor's status page once per Run; a network failure sets ErrorMessage instead of
 * throwing.
 */
using System;
using System.Net;

namespace MimeVio_Communicator.BAL
{
	/// <summary>
	/// Asks a file processor for its status.
	/// </summary>
	public class TikaStatusServiceRequest
	{
		private readonly Uri url;
		private string response;

		public string ErrorMessage { get; private set; }

		public TikaStatusServiceRequest(Uri fileProcessorUrl)
		{
			url = new Uri(fileProcessorUrl, "status");
		}

		public void Run()
		{
			try
			{
				using (var client = new WebClient())
				{
					response = client.DownloadString(url);
				}
			}
			catch (WebException exception)
			{
				// Only WebException is caught; the response then stays null and IsError returns
				// true.
				ErrorMessage = string.Format("File processor {0} doesn't answer: {1}", url, exception.Message);
			}
		}

		public bool IsError()
		{
			return ErrorMessage != null;
		}

		public string GetResponse()
		{
			return response;
		}
	}
}
