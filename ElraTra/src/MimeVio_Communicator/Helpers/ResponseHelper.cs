using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.IOM;
using MimeVio_Communicator.BAL;

namespace MimeVio_Communicator.Helpers
{
	/// <summary>
	/// Reads the search answers of ServerMethods.
	/// </summary>
	public static class ResponseHelper
	{
		/// <summary>
		/// //value matches at any depth, so an array field yields one value per element.
		/// </summary>
		private const string PropertyValuesXPath = "Relationships/Item[@type='Property' and name='{0}']//value";

		public static Item CreateEmptyItem()
		{
			return IomFactory.CreateInnovator(null).newItem();
		}

		public static Item GetResultItems(Item response)
		{
			return response.getItemsByXPath("Relationships/Item[@type='ResultItem']");
		}

		public static string GetResultItemProperty(Item resultItem, string name, string defaultValue = "")
		{
			// A missing property gives defaultValue. A present but empty value is returned as the
			// empty string.
			return GetResultItemPropertyList(resultItem, name).FirstOrDefault() ?? defaultValue;
		}

		/// <summary>
		/// The values of a field of a result document: one, or each value of an array.
		/// </summary>
		public static List<string> GetResultItemPropertyList(Item resultItem, string name)
		{
			return resultItem.node.SelectNodes(string.Format(PropertyValuesXPath, name)).Cast<XmlNode>().Select(x => x.InnerText).ToList();
		}

		public static void WriteLogMsg(Delegate logger, TikaStatusServiceRequest request, string methodName)
		{
			// The logger must take three arguments in this order: message, method name, type name.
			// DynamicInvoke wraps any exception it throws in a TargetInvocationException.
			logger.DynamicInvoke(request.ErrorMessage, methodName, typeof(ResponseHelper).ToString());
		}
	}
}
