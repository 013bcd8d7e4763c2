// Stand-in for Aras.IOM's Item (see Innovator.cs): an AML item, or a collection of them, over XML.
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Aras.IOM
{
	public class Item
	{
		public const string XPathResultItem = "//Result/Item";

		private readonly Innovator innovator;
		private List<XmlElement> nodes = new List<XmlElement>();

		public XmlDocument dom { get; set; }
		public XmlElement node { get; private set; }

		internal Item(Innovator innovator)
		{
			this.innovator = innovator;
			dom = new XmlDocument();
		}

		private Item(Innovator innovator, XmlDocument document, IEnumerable<XmlElement> elements) : this(innovator)
		{
			dom = document;
			setNodes(elements);
		}

		private void setNodes(IEnumerable<XmlElement> elements)
		{
			nodes = elements.ToList();
			node = nodes.Count == 1 ? nodes[0] : null;
		}

		/// <summary>
		/// Loads an item (an Item element) or the items of an AML, Result or SOAP document.
		/// </summary>
		public void loadAML(string aml)
		{
			dom = new XmlDocument();
			dom.LoadXml(aml);
			setNodes(dom.DocumentElement.Name == "Item"
				? new[] { dom.DocumentElement }
				: dom.SelectNodes("//Result/Item | /AML/Item").Cast<XmlElement>());
		}

		public Item apply(string action)
		{
			setAttribute("action", action);
			return apply();
		}

		/// <summary>
		/// The request is applied in the same process to the in-memory database, with no HTTP round
		/// trip as in Aras.IOM.
		/// </summary>
		public Item apply()
		{
			var result = new Item(innovator);
			result.dom = innovator.Connection.Database.Apply(node);
			result.setNodes(result.dom.SelectNodes(XPathResultItem).Cast<XmlElement>());
			return result;
		}

		#region Collections

		public int getItemCount()
		{
			return isError() ? -1 : nodes.Count;
		}

		public Item getItemByIndex(int index)
		{
			return new Item(innovator, dom, new[] { nodes[index] });
		}

		public Item getItemsByXPath(string xpath)
		{
			XmlNode context = (XmlNode)node ?? dom;
			return new Item(innovator, dom, context.SelectNodes(xpath).OfType<XmlElement>());
		}

		#endregion

		#region Attributes and properties

		public void setAttribute(string name, string value)
		{
			node.SetAttribute(name, value);
		}

		public void setID(string id)
		{
			setAttribute("id", id);
		}

		public string getID()
		{
			return node == null ? string.Empty : node.GetAttribute("id");
		}

		private XmlElement property(string name, string language = null)
		{
			return node?.ChildNodes.OfType<XmlElement>().FirstOrDefault(x => x.Name == name
				&& (language == null ? !x.HasAttribute("xml:lang") : x.GetAttribute("xml:lang") == language || (language == "en" && !x.HasAttribute("xml:lang"))));
		}

		private XmlElement setPropertyElement(string name)
		{
			XmlElement element = property(name);
			if (element == null)
			{
				element = dom.CreateElement(name);
				node.AppendChild(element);
			}
			element.RemoveAll();
			return element;
		}

		public void setProperty(string name, string value)
		{
			setPropertyElement(name).InnerText = value;
		}

		public string getProperty(string name)
		{
			return getProperty(name, null);
		}

		/// <summary>
		/// The property's text, or the id of the item that it holds.
		/// </summary>
		public string getProperty(string name, string defaultValue, string language = null)
		{
			XmlElement element = property(name, language);
			if (element == null)
			{
				return defaultValue;
			}
			var item = element["Item"];
			return item != null ? item.GetAttribute("id") : element.InnerText;
		}

		public string getPropertyAttribute(string propertyName, string attributeName, string defaultValue)
		{
			XmlElement element = property(propertyName);
			return element != null && element.HasAttribute(attributeName) ? element.GetAttribute(attributeName) : defaultValue;
		}

		public void setPropertyCondition(string name, string condition)
		{
			(property(name) ?? setPropertyElement(name)).SetAttribute("condition", condition);
		}

		public void setPropertyItem(string name, Item item)
		{
			setPropertyElement(name).AppendChild(dom.ImportNode(item.node, true));
		}

		public Item getPropertyItem(string name)
		{
			var item = property(name)?["Item"];
			return item == null ? null : new Item(innovator, dom, new[] { item });
		}

		public void setRelatedItem(Item item)
		{
			setPropertyItem("related_id", item);
		}

		public Item getRelatedItem()
		{
			return getPropertyItem("related_id");
		}

		public string getRelatedItemID()
		{
			return getProperty("related_id");
		}

		public void addRelationship(Item item)
		{
			XmlElement relationships = node["Relationships"];
			if (relationships == null)
			{
				relationships = dom.CreateElement("Relationships");
				node.AppendChild(relationships);
			}
			relationships.AppendChild(dom.ImportNode(item.node, true));
		}

		public Item getRelationships(string type = null)
		{
			return getItemsByXPath(type == null ? "Relationships/Item" : string.Format("Relationships/Item[@type='{0}']", type));
		}

		/// <summary>
		/// Any locker gives 1 in this stub; Aras.IOM gives 1 only when the current user holds the
		/// lock and 2 when someone else does.
		/// </summary>
		public int getLockStatus()
		{
			return string.IsNullOrEmpty(getProperty("locked_by_id", string.Empty)) ? 0 : 1;
		}

		#endregion

		#region Errors

		private string fault(string name)
		{
			return dom.SelectSingleNode(string.Format("//*[local-name()='Fault']/{0}", name))?.InnerText ?? string.Empty;
		}

		public bool isError()
		{
			return dom.SelectSingleNode("//*[local-name()='Fault']") != null;
		}

		public string getErrorCode()
		{
			return fault("faultcode");
		}

		public string getErrorString()
		{
			return fault("faultstring");
		}

		public string getErrorDetail()
		{
			return fault("detail");
		}

		public string getErrorSource()
		{
			return fault("faultactor");
		}

		#endregion
	}
}
