using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Xsl;

namespace MimeVio.Common
{
	public static class Utils
	{
		private const string FieldNamePattern = "ai_{0}_{1}_{2}";

		/// <summary>
		/// Gives the Solr field of a property: "ai_", "s" for a search field or "d" for a data field, the type's suffix and the name.
		/// </summary>
		public static string MapFieldName(string name, string type, bool isSearch = false)
		{
			// For example, MapFieldName("code", "integer") gives "ai_d_i_code", and with isSearch
			// true it gives "ai_s_i_code".
			return string.Format(FieldNamePattern, isSearch ? "s" : "d", getTypeSuffix(type), name);
		}

		private static string getTypeSuffix(string type)
		{
			// Matching ignores case. A null or unrecognised type maps to the string suffix "s".
			switch ((type ?? string.Empty).ToLowerInvariant())
			{
				case "integer":
					return "i";
				case "float":
				case "decimal":
					return "f";
				case "date":
					return "dt";
				case "boolean":
					return "b";
				default:
					return "s";
			}
		}

		/// <summary>
		/// A facet of a search field needs a data field beside it.
		/// </summary>
		public static bool IsDuplicatedFieldNeeded(string type, bool isFacet, bool isSearch)
		{
			return isFacet && isSearch;
		}

		public static string ApplyXsltToXml(string xml, string xslt)
		{
			var transform = new XslCompiledTransform();
			using (var xsltReader = XmlReader.Create(new StringReader(xslt)))
			{
				transform.Load(xsltReader);
			}
			using (var xmlReader = XmlReader.Create(new StringReader(xml)))
			using (var writer = new StringWriter())
			{
				// null passes no XSLT arguments to the stylesheet.
				transform.Transform(xmlReader, null, writer);
				return writer.ToString();
			}
		}

		/// <summary>
		/// Reads the embedded resource whose name ends with the given name.
		/// </summary>
		public static string GetResource(Assembly assembly, string name)
		{
			ThrowIfNull(assembly, "assembly");
			// First throws InvalidOperationException if no resource name ends with name. If
			// several match, the first listed is used.
			string resourceName = assembly.GetManifestResourceNames().First(x => x.EndsWith(name, StringComparison.Ordinal));
			using (var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
			{
				return reader.ReadToEnd();
			}
		}

		public static void ThrowIfNull(object argumentValue, string argumentName)
		{
			if (argumentValue == null)
			{
				throw new ArgumentNullException(argumentName);
			}
		}
	}
}
