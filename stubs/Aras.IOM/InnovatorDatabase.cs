// Stand-in for the Aras Innovator server (see Innovator.cs): an in-memory AML database per server
// URL, loaded from the AML file (<AML><Item type="..." id="...">...</Item>...</AML>) that the URL
// names and kept across reconnections. Relationships are stored items whose source_id is the parent.
// Stored items with an action attribute are the answers of that server method.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Aras.IOM
{
	internal class InnovatorDatabase
	{
		private const string Envelope = "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body>{0}</SOAP-ENV:Body></SOAP-ENV:Envelope>";
		private static readonly Dictionary<string, InnovatorDatabase> databases = new Dictionary<string, InnovatorDatabase>();
		private static readonly Regex wherePattern = new Regex(@"^\[\w+\]\.(\w+) in \((.*)\)$");

		private readonly XmlDocument store = new XmlDocument();
		private readonly List<XmlElement> items;

		public string Folder { get; }

		private InnovatorDatabase(string path)
		{
			store.Load(path);
			items = store.DocumentElement.ChildNodes.OfType<XmlElement>().ToList();
			Folder = Path.GetDirectoryName(Path.GetFullPath(path));
		}

		public static InnovatorDatabase Open(string url)
		{
			lock (databases)
			{
				InnovatorDatabase database;
				if (!databases.TryGetValue(url, out database))
				{
					string path = Uri.IsWellFormedUriString(url, UriKind.Absolute) ? new Uri(url).LocalPath : url;
					database = new InnovatorDatabase(path);
					databases[url] = database;
				}
				return database;
			}
		}

		public static XmlDocument Fault(string code, string message)
		{
			var document = new XmlDocument();
			document.LoadXml(string.Format(Envelope, "<SOAP-ENV:Fault><faultcode/><faultstring/><faultactor/><detail/></SOAP-ENV:Fault>"));
			var fault = document.DocumentElement.FirstChild.FirstChild;
			fault["faultcode"].InnerText = code;
			fault["faultstring"].InnerText = message;
			fault["faultactor"].InnerText = "Innovator";
			fault["detail"].InnerText = message;
			return document;
		}

		/// <summary>
		/// Runs one AML request and answers a SOAP result or fault.
		/// </summary>
		public XmlDocument Apply(XmlElement request)
		{
			// Requests go straight to this in-memory store with no permission checks, and edit and
			// update act alike and ignore whether the item is locked; an Innovator server checks
			// both.
			lock (items)
			{
				string type = request.GetAttribute("type");
				string action = request.GetAttribute("action");
				List<XmlElement> result;
				switch (action)
				{
					case "get":
						result = page(request, items.Where(x => !x.HasAttribute("action") && matches(x, request)))
							.Select(x => fill(x, request)).ToList();
						break;
					case "add":
						var added = (XmlElement)store.ImportNode(request, true);
						added.RemoveAttribute("action");
						if (string.IsNullOrEmpty(added.GetAttribute("id")))
						{
							added.SetAttribute("id", Guid.NewGuid().ToString("N").ToUpperInvariant());
						}
						items.Add(added);
						result = new List<XmlElement> { added };
						break;
					case "edit":
					case "update":
						XmlElement stored = items.FirstOrDefault(x => x.GetAttribute("type") == type && x.GetAttribute("id") == request.GetAttribute("id"));
						if (stored == null)
						{
							return Fault("1", string.Format("The {0} item {1} doesn't exist.", type, request.GetAttribute("id")));
						}
						// Nested Relationships in an edit or update are skipped in this stub,
						// while an Innovator server applies those relationship items too.
						foreach (XmlElement property in request.ChildNodes.OfType<XmlElement>().Where(x => x.Name != "Relationships"))
						{
							XmlElement old = stored.ChildNodes.OfType<XmlElement>().FirstOrDefault(x => x.Name == property.Name && x.GetAttribute("xml:lang") == property.GetAttribute("xml:lang"));
							if (old != null)
							{
								stored.RemoveChild(old);
							}
							stored.AppendChild(store.ImportNode(property, true));
						}
						result = new List<XmlElement> { stored };
						break;
					case "delete":
						var ids = idList(request);
						items.RemoveAll(x => x.GetAttribute("type") == type && !x.HasAttribute("action") && ids.Contains(x.GetAttribute("id")));
						result = new List<XmlElement>();
						break;
					default:
						// No server method code runs here: the answer is the stored items whose
						// type and action attribute match the request, with the action attribute
						// removed.
						result = page(request, items.Where(x => x.GetAttribute("type") == type && x.GetAttribute("action") == action && answers(x, request)))
							.Select(x => (XmlElement)x.CloneNode(true)).ToList();
						result.ForEach(x => x.RemoveAttribute("action"));
						break;
				}
				if (result.Count == 0 && action != "delete")
				{
					return Fault("0", string.Format("No items of type {0} found.", type));
				}
				var response = new XmlDocument();
				response.LoadXml(string.Format(Envelope, "<Result/>"));
				foreach (var item in result)
				{
					response.SelectSingleNode("//Result").AppendChild(response.ImportNode(item, true));
				}
				return response;
			}
		}

		private static List<string> idList(XmlElement request)
		{
			string ids = request.HasAttribute("idlist") ? request.GetAttribute("idlist") : request.GetAttribute("id");
			return ids.Split(',').Select(x => x.Trim()).ToList();
		}

		private static IEnumerable<XmlElement> page(XmlElement request, IEnumerable<XmlElement> found)
		{
			int maxRecords, page, pageSize;
			if (int.TryParse(request.GetAttribute("maxRecords"), out maxRecords))
			{
				found = found.Take(maxRecords);
			}
			if (int.TryParse(request.GetAttribute("page"), out page) && int.TryParse(request.GetAttribute("pagesize"), out pageSize))
			{
				found = found.Skip((page - 1) * pageSize).Take(pageSize);
			}
			return found;
		}

		private static string value(XmlElement item, string name)
		{
			if (name == "id")
			{
				return item.GetAttribute("id");
			}
			var property = item[name];
			return property == null ? null : property["Item"]?.GetAttribute("id") ?? property.InnerText;
		}

		private XmlElement find(string type, string id)
		{
			return items.FirstOrDefault(x => !x.HasAttribute("action") && x.GetAttribute("id") == id && (string.IsNullOrEmpty(type) || x.GetAttribute("type") == type));
		}

		/// <summary>
		/// The stored item is of the request's type and agrees with its id, idlist, where and properties;
		/// a property that holds an item asks for a stored item that matches it.
		/// </summary>
		private bool matches(XmlElement item, XmlElement request)
		{
			if (item.GetAttribute("type") != request.GetAttribute("type")
				|| ((request.HasAttribute("id") || request.HasAttribute("idlist")) && !idList(request).Contains(item.GetAttribute("id"))))
			{
				return false;
			}
			// Only a where clause of the form [type].field in ('a','b') filters here, and any
			// other where is ignored; an Innovator server passes the where clause on as SQL.
			Match where = wherePattern.Match(request.GetAttribute("where"));
			if (where.Success && !where.Groups[2].Value.Split(',').Select(x => x.Trim().Trim('\'').Replace("''", "'")).Contains(value(item, where.Groups[1].Value)))
			{
				return false;
			}
			// A property condition other than in, such as like, lt or gt, which Innovator
			// supports, is treated as plain equality in this stub.
			foreach (XmlElement property in request.ChildNodes.OfType<XmlElement>().Where(x => x.Name != "Relationships"))
			{
				string stored = value(item, property.Name);
				XmlElement query = property["Item"];
				if (query != null)
				{
					XmlElement referenced = find(query.GetAttribute("type"), stored);
					if (referenced == null || !matches(referenced, query))
					{
						return false;
					}
				}
				else if (property.GetAttribute("condition") == "in"
					? !property.InnerText.Split(',').Select(x => x.Trim()).Contains(stored)
					: stored != property.InnerText)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A copy of the stored item with the selected properties, and the property items and relationships that the request asks for.
		/// </summary>
		private XmlElement fill(XmlElement item, XmlElement request)
		{
			var copy = (XmlElement)item.CloneNode(true);
			var select = request.GetAttribute("select").Split(',').Select(x => x.Trim()).ToList();
			if (request.HasAttribute("select") && !select.Contains("*"))
			{
				foreach (var property in copy.ChildNodes.OfType<XmlElement>().Where(x => !select.Contains(x.Name)).ToList())
				{
					copy.RemoveChild(property);
				}
			}
			foreach (XmlElement property in request.ChildNodes.OfType<XmlElement>().Where(x => x.Name != "Relationships" && x["Item"] != null))
			{
				XmlElement query = property["Item"];
				XmlElement target = copy[property.Name];
				target.RemoveAll();
				target.AppendChild(fill(find(query.GetAttribute("type"), value(item, property.Name)), query));
			}
			if (request["Relationships"] != null)
			{
				XmlElement relationships = store.CreateElement("Relationships");
				foreach (XmlElement query in request["Relationships"].ChildNodes.OfType<XmlElement>())
				{
					foreach (var related in items.Where(x => !x.HasAttribute("action") && value(x, "source_id") == item.GetAttribute("id") && matches(x, query)))
					{
						relationships.AppendChild(fill(related, query));
					}
				}
				copy.AppendChild(relationships);
			}
			return copy;
		}

		/// <summary>
		/// A stored answer agrees with the request: each of its attributes that the request has as a property holds the same value
		/// (idlist: the answer's id is in the list).
		/// </summary>
		private static bool answers(XmlElement answer, XmlElement request)
		{
			foreach (XmlElement property in request.ChildNodes.OfType<XmlElement>())
			{
				if (property.Name == "idlist")
				{
					if (!property.InnerText.Split(',').Contains(answer.GetAttribute("id")))
					{
						return false;
					}
				}
				else if (answer.HasAttribute(property.Name) && answer.GetAttribute(property.Name) != property.InnerText)
				{
					return false;
				}
			}
			return true;
		}
	}
}
