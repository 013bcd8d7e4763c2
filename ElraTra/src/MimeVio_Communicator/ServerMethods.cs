/*
 * Talks to Solr and the file processors by HTTP POST of form or XML bodies, asking for XML
 * answers. Searches go through select, which builds the q, fl, rows, start, fq and facet
 * parameters, and through toItem, which turns the result documents into IOM AML so callers read
 * them with ResponseHelper. Filters are built from quoted field:value terms. Failures of the HTTP
 * calls and of parsing propagate to the caller, except that Update logs and returns false on a
 * non-zero status.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Aras.IOM;
using MimeVio.Common;
using MimeVio.Common.VO;
using MimeVio_Communicator.Helpers;

namespace MimeVio_Communicator
{
	/// <summary>
	/// The agent's client of Solr and of the file processors over HTTP.
	/// Search answers come back as an Item with a ResultItem relationship per document.
	/// </summary>
	public static class ServerMethods
	{
		private const string AllDocumentsQuery = "*:*";
		private const string FieldValuePattern = "{0}:{1}";
		/// <summary>
		/// The queue_type value that marks file processor records in the collection.
		/// </summary>
		private const string FileProcessorRecord = "FileProcessorRecord";

		/// <summary>
		/// Called with (message, method, class); when it is null, Update's failure log is skipped.
		/// </summary>
		public static Delegate Logger { get; set; }

		#region HTTP

		private static string encode(IEnumerable<KeyValuePair<string, string>> parameters)
		{
			// Each key and value is URL-encoded and the pairs are joined by &, so a key may
			// repeat, as fq and facet.field do.
			return string.Join("&", parameters.Select(x => WebUtility.UrlEncode(x.Key) + "=" + WebUtility.UrlEncode(x.Value)));
		}

		private static string post(Uri url, string path, string contentType, string body)
		{
			using (var client = new WebClient { Encoding = Encoding.UTF8 })
			{
				client.Headers[HttpRequestHeader.ContentType] = contentType;
				return client.UploadString(new Uri(url.ToString().TrimEnd('/') + path), body);
			}
		}

		private static XDocument select(Uri url, string query, IEnumerable<string> filters, string fieldList, int rows, int start, IEnumerable<string> facetFields = null)
		{
			// An empty field list asks for all stored fields; rows 0 returns only counts and
			// facets.
			var parameters = new List<KeyValuePair<string, string>>
			{
				new KeyValuePair<string, string>("q", string.IsNullOrEmpty(query) ? AllDocumentsQuery : query),
				new KeyValuePair<string, string>("fl", string.IsNullOrEmpty(fieldList) ? "*" : fieldList),
				new KeyValuePair<string, string>("rows", rows.ToString(CultureInfo.InvariantCulture)),
				new KeyValuePair<string, string>("start", start.ToString(CultureInfo.InvariantCulture)),
				new KeyValuePair<string, string>("wt", "xml")
			};
			// Each filter is its own fq parameter, and Solr intersects all fq filters.
			parameters.AddRange(filters.Select(x => new KeyValuePair<string, string>("fq", x)));
			if (facetFields != null)
			{
				parameters.Add(new KeyValuePair<string, string>("facet", "true"));
				// facet.limit -1 returns every value of each facet field, not just the top ones.
				parameters.Add(new KeyValuePair<string, string>("facet.limit", "-1"));
				parameters.AddRange(facetFields.Select(x => new KeyValuePair<string, string>("facet.field", x)));
			}
			return XDocument.Parse(post(url, "/select", "application/x-www-form-urlencoded", encode(parameters)));
		}

		private static string quote(string value)
		{
			// Backslashes are escaped before quotes so the added backslashes aren't doubled: the
			// value a"b\c becomes "a\"b\\c".
			return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		private static string anyOf(string fieldName, IEnumerable<string> values)
		{
			// Example: field f with values A and B gives (f:"A" OR f:"B"); no values give ().
			return "(" + string.Join(" OR ", values.Select(x => string.Format(FieldValuePattern, fieldName, quote(x)))) + ")";
		}

		private static IEnumerable<XElement> documents(XDocument response)
		{
			return response.Descendants("result").Elements("doc");
		}

		private static IEnumerable<string> fieldValues(XElement document, string fieldName)
		{
			// Takes the first child whose name attribute matches; an arr element holds one child
			// per value of a multi-valued field, and a missing field gives no values.
			var field = document.Elements().FirstOrDefault(x => (string)x.Attribute("name") == fieldName);
			if (field == null)
			{
				return Enumerable.Empty<string>();
			}
			return field.Name == "arr" ? field.Elements().Select(x => x.Value) : new[] { field.Value };
		}

		private static Item load(XElement aml)
		{
			Item item = ResponseHelper.CreateEmptyItem();
			// The AML goes through its string form into a new IOM item.
			item.loadAML(aml.ToString());
			return item;
		}

		/// <summary>
		/// An Item with a ResultItem per document, each with a Property per field (value_type "array" for several values).
		/// </summary>
		private static Item toItem(XDocument response)
		{
			// Each doc becomes a ResultItem and each field a Property with a name and a value. An
			// arr becomes a Property with value_type array and one nested Property per value,
			// which ResponseHelper's //value path collects.
			var result = new XElement("Item", new XAttribute("type", "SearchResult"),
				new XElement("Relationships", documents(response).Select(document =>
					new XElement("Item", new XAttribute("type", "ResultItem"),
						new XElement("Relationships", document.Elements().Select(field => field.Name == "arr"
							? new XElement("Item", new XAttribute("type", "Property"),
								new XElement("name", (string)field.Attribute("name")),
								new XElement("value_type", "array"),
								new XElement("Relationships", field.Elements().Select(value =>
									new XElement("Item", new XAttribute("type", "Property"), new XElement("value", value.Value)))))
							: new XElement("Item", new XAttribute("type", "Property"),
								new XElement("name", (string)field.Attribute("name")),
								new XElement("value", field.Value))))))));
			return load(result);
		}

		#endregion

		public static bool Ping(Uri baseUrl, string collection)
		{
			using (var client = new WebClient())
			{
				// The path is resolved against baseUrl, so baseUrl needs a trailing slash or its
				// last segment is replaced.
				var response = XDocument.Parse(client.DownloadString(new Uri(baseUrl, collection + "/admin/ping?wt=xml")));
				// True only when the ping answer has a status string of OK.
				return response.Descendants("str").Any(x => (string)x.Attribute("name") == "status" && x.Value == "OK");
			}
		}

		/// <summary>
		/// Posts an update (add or delete) and commits it.
		/// </summary>
		public static bool Update(Uri url, string xml)
		{
			// commit=true makes each update visible to searches once the call returns.
			var response = XDocument.Parse(post(url, "/update?commit=true&wt=xml", "text/xml; charset=utf-8", xml));
			// Solr reports success as status 0 in the response header.
			bool result = response.Descendants("int").Any(x => (string)x.Attribute("name") == "status" && x.Value == "0");
			if (!result)
			{
				Logger?.DynamicInvoke(response.ToString(), "Update", typeof(ServerMethods).ToString());
			}
			return result;
		}

		/// <summary>
		/// The documents whose field holds one of the values.
		/// </summary>
		public static Item AgentSearch(Uri url, List<string> values, string fieldName, int start, int rows, string fieldList)
		{
			if (values.Count == 0)
			{
				// No values means no request is sent and the result is an item with no ResultItem
				// relationships.
				return ResponseHelper.CreateEmptyItem();
			}
			return toItem(select(url, anyOf(fieldName, values), Enumerable.Empty<string>(), fieldList, rows, start));
		}

		/// <summary>
		/// The documents of a query whose fields hold the values given by name.
		/// </summary>
		public static Item AgentSearch(Uri url, string query, List<KeyValuePair<string, string>> filters, string fieldList, int rows, int start)
		{
			// Each pair becomes a quoted key:"value" fq, so every pair must match.
			return toItem(select(url, query, filters.Select(x => string.Format(FieldValuePattern, x.Key, quote(x.Value))), fieldList, rows, start));
		}

		/// <summary>
		/// The documents of a query whose fields hold one of the facets' selected values.
		/// </summary>
		public static Item AgentSearch(Uri url, string query, List<Facet> facets, string fieldList, int rows, int start)
		{
			// Facets with no selected value add no filter; the selected values of one facet are
			// ORed, and facets are combined as separate fq filters.
			return toItem(select(url, query, facets.Where(x => x.Values.Any(y => y.Selected)).Select(x => anyOf(x.Name, x.Values.Where(y => y.Selected).Select(y => y.Value))), fieldList, rows, start));
		}

		/// <summary>
		/// The count of documents of each value of the facets' fields.
		/// </summary>
		public static List<Facet> GetResultFacets(Uri url, string query, List<Facet> facets)
		{
			// Only the facets' names are used: rows 0 skips the documents, and the input values
			// are ignored.
			var response = select(url, query, Enumerable.Empty<string>(), "id", 0, 0, facets.Select(x => x.Name));
			var result = new List<Facet>();
			foreach (var field in response.Descendants("lst").Where(x => (string)x.Attribute("name") == "facet_fields").Elements("lst"))
			{
				var facet = new Facet { Name = (string)field.Attribute("name") };
				foreach (var value in field.Elements())
				{
					// Each facet_fields entry is an int named by the value and holding its count;
					// counts come back unselected.
					facet.AddValue((string)value.Attribute("name"), int.Parse(value.Value, CultureInfo.InvariantCulture), false);
				}
				result.Add(facet);
			}
			return result;
		}

		public static int Count(Uri url, string query)
		{
			var response = select(url, query, Enumerable.Empty<string>(), "id", 0, 0);
			// numFound of the first result is the total number of matches, whatever rows is.
			return int.Parse((string)response.Descendants("result").First().Attribute("numFound"), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The values of one field of the documents whose field holds the value.
		/// </summary>
		public static Collection<string> QueryByField(Uri url, string fieldName, string value, string resultFieldName, int start, int rows)
		{
			var response = select(url, string.Format(FieldValuePattern, fieldName, quote(value)), Enumerable.Empty<string>(), resultFieldName, rows, start);
			// Values of all matched documents are flattened in order; documents without the field
			// add nothing.
			return new Collection<string>(documents(response).SelectMany(x => fieldValues(x, resultFieldName)).ToList());
		}

		/// <summary>
		/// The file processors registered in the collection, as FileProcessor relationships.
		/// </summary>
		public static Item GetFileProcessors(Uri url)
		{
			// Keys are the element names of each FileProcessor relationship and values are Solr
			// field names; for example, host maps to ai_d_s_host and instance_power to
			// ai_d_i_instance_power.
			var fields = new Dictionary<string, string>
			{
				{ "id", "id" },
				{ "host", Utils.MapFieldName("host", "string") },
				{ "port", Utils.MapFieldName("port", "string") },
				{ "vault_id", Utils.MapFieldName("vault_id", "string") },
				{ "instance_power", Utils.MapFieldName("instance_power", "integer") },
				{ "timestamp", Utils.MapFieldName("timestamp", "string") }
			};
			var response = select(url, string.Format(FieldValuePattern, Utils.MapFieldName("queue_type", "string"), quote(FileProcessorRecord)),
				Enumerable.Empty<string>(), string.Empty, 1000, 0);
			// A field the record lacks gives an empty element.
			var result = new XElement("Item", new XAttribute("type", "FileProcessors"),
				new XElement("Relationships", documents(response).Select(document =>
					new XElement("Item", new XAttribute("type", "FileProcessor"),
						fields.Select(x => new XElement(x.Key, fieldValues(document, x.Value).FirstOrDefault()))))));
			return load(result);
		}

		/// <summary>
		/// Sends a file to a file processor, which reads it from its URL and puts its text and the document's fields into Solr.
		/// The file's URL carries its own security token, so the login and the password hash are not sent over plain HTTP.
		/// </summary>
		/// <returns>The processor's load.</returns>
		public static int UploadFileTika(Uri url, string filePath, string fileName, string id, string vaultId, string metadataPrefix,
			string contentFieldName, List<KeyValuePair<string, object>> properties, string login, string passwordHash, string database)
		{
			// literal.id sets the indexed document's id, stream.url tells the processor where to
			// fetch the file, and fmap.content maps the extracted text to contentFieldName.
			var parameters = new List<KeyValuePair<string, string>>
			{
				new KeyValuePair<string, string>("literal.id", id),
				new KeyValuePair<string, string>("stream.url", filePath),
				new KeyValuePair<string, string>("resource.name", fileName),
				new KeyValuePair<string, string>("vault_id", vaultId),
				new KeyValuePair<string, string>("uprefix", metadataPrefix),
				new KeyValuePair<string, string>("fmap.content", contentFieldName),
				new KeyValuePair<string, string>("aras.database", database)
			};
			// Each property becomes a literal.<name> parameter converted with the invariant
			// culture, so 1.5 is sent as "1.5"; a repeated name repeats the parameter.
			parameters.AddRange(properties.Select(x => new KeyValuePair<string, string>("literal." + x.Key, Convert.ToString(x.Value, CultureInfo.InvariantCulture))));
			var response = XDocument.Parse(post(url, "/update/extract", "application/x-www-form-urlencoded", encode(parameters)));
			// The answer must hold an int named load, or First throws.
			return int.Parse(response.Descendants("int").First(x => (string)x.Attribute("name") == "load").Value, CultureInfo.InvariantCulture);
		}
	}
}
