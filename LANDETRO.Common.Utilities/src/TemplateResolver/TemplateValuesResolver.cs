/*
 * Fills templates in two ways: replacing placeholder tokens with dictionary values, or applying
 * the template text as an XSLT stylesheet to an XML document. The string overload wraps its text
 * in a StringBuilder and reuses the in-place overload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace LANDETRO.Common.Utilities.TemplateResolver
{
	public static class TemplateValuesResolver
	{
		public static void ResolveTemplateValues(StringBuilder source, Dictionary<string, string> parameters)
		{
			if (source.Length > 0)
			{
				foreach (KeyValuePair<string, string> keyValuePair in parameters)
				{
					// Keys are uppercased invariantly, so key "name" matches only "NAME";
					// replacements run in dictionary order, so a value containing a later key's
					// token is replaced again.
					source.Replace(keyValuePair.Key.ToUpper(CultureInfo.InvariantCulture), keyValuePair.Value);
				}
			}
		}

		public static string ResolveTemplateValues(string source, Dictionary<string, string> parameters)
		{
			StringBuilder stringBuilder = new StringBuilder(source);
			TemplateValuesResolver.ResolveTemplateValues(stringBuilder, parameters);
			return stringBuilder.ToString();
		}

		public static string ResolveTemplateValues(XmlDocument xmlData, string source)
		{
			string result;
			XslCompiledTransform xslCompiledTransform = new XslCompiledTransform();
			using (StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture))
			{
				using (StringReader stringReader = new StringReader(source))
				{
					// A null XmlResolver keeps the stylesheet reader from fetching external
					// references.
					XmlReader input = new XmlTextReader(stringReader) { XmlResolver = null };
					xslCompiledTransform.Load(input, null, null);
					xslCompiledTransform.Transform(xmlData, null, stringWriter);
					result = stringWriter.ToString();
				}
			}
			return result;
		}
	}
}
