// Stand-in for Aras Innovator's client library (Aras.IOM): Innovator is a host server and its
// client library is its maker's. Only the members the agent calls, over an in-memory AML
// database per server URL (see InnovatorDatabase.cs). Not the real library.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Aras.IOM
{
	public enum UrlType
	{
		SecurityToken
	}

	public static class IomFactory
	{
		public static HttpServerConnection CreateHttpServerConnection(string url, string database, string userName, string password)
		{
			return new HttpServerConnection(url);
		}

		public static Innovator CreateInnovator(HttpServerConnection connection)
		{
			return new Innovator(connection);
		}
	}

	public class HttpServerConnection
	{
		internal InnovatorDatabase Database { get; private set; }
		private readonly string url;

		public int Timeout { get; set; }
		public int ReadWriteTimeout { get; set; }

		internal HttpServerConnection(string url)
		{
			this.url = url;
		}

		/// <summary>
		/// Opens the database that the URL names; a database that can't be read answers a fault.
		/// </summary>
		public Item Login()
		{
			var item = new Item(null);
			try
			{
				Database = InnovatorDatabase.Open(url);
				item.loadAML("<Result/>");
			}
			catch (Exception exception)
			{
				item.dom = InnovatorDatabase.Fault("1", exception.Message);
			}
			return item;
		}

		public void Logout()
		{
		}
	}

	public class Innovator
	{
		internal HttpServerConnection Connection { get; }

		public Innovator(HttpServerConnection connection)
		{
			Connection = connection;
		}

		public Item newItem()
		{
			return new Item(this);
		}

		public Item newItem(string itemTypeName, string action)
		{
			var item = new Item(this);
			item.loadAML("<Item/>");
			item.setAttribute("type", itemTypeName);
			item.setAttribute("action", action);
			return item;
		}

		public I18NSessionContext getI18NSessionContext()
		{
			return new I18NSessionContext();
		}

		/// <summary>
		/// The licence server of this stand-in always refuses.
		/// </summary>
		public string ConsumeLicense(string licenseName)
		{
			throw new InvalidOperationException(string.Format("The license '{0}' is not available.", licenseName));
		}

		public Item applyMethod(string methodName, string body)
		{
			Item item = newItem("Method", methodName);
			item.node.InnerXml = body;
			return item.apply();
		}

		/// <summary>
		/// The file: URLs of the files, stored in vault/&lt;file id&gt;/&lt;filename&gt; beside the database file.
		/// </summary>
		public ArrayList getFileUrls(ArrayList fileIds, UrlType urlType)
		{
			var urls = new ArrayList();
			foreach (string fileId in fileIds)
			{
				Item file = newItem("File", "get");
				file.setID(fileId);
				file = file.apply();
				string path = Path.Combine(Connection.Database.Folder, "vault", fileId, file.getProperty("filename", string.Empty));
				urls.Add(new Uri(path).AbsoluteUri);
			}
			return urls;
		}

		public static string ScalcMD5(string value)
		{
			using (var md5 = MD5.Create())
			{
				return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(x => x.ToString("x2")));
			}
		}
	}

	/// <summary>
	/// Session dates; the corporate time zone is UTC.
	/// </summary>
	public class I18NSessionContext
	{
		private const string NeutralPattern = "yyyy-MM-ddTHH:mm:ss";

		public int GetCorporateToLocalOffset()
		{
			return (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
		}

		public string ConvertToNeutral(string value, string type, string pattern)
		{
			DateTime local = DateTime.ParseExact(value, pattern, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
			return local.ToUniversalTime().ToString(NeutralPattern, CultureInfo.InvariantCulture);
		}

		public string ConvertNeutralToUtcDateTime(string value, string pattern)
		{
			DateTime utc = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
			return utc.ToString(pattern, CultureInfo.InvariantCulture);
		}
	}
}
