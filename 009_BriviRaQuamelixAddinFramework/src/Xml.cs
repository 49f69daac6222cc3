using System;
using System.Xml.Linq;
using System.Xml;
using System.Web;
using System.IO;

namespace BriviRa.Quamelix.AddinFramework
{
    /// <summary>
    /// Utils for Xml
    /// </summary>
    public class Xml
    {
        /// <summary>
        /// Escapes to be safe for Xml
        /// </summary>
        public static string XmlEscape(string unescaped)
        {
            return QuameLix.ControlLibrary.Utils.XmlEscape(unescaped);
        }

        /// <summary>
        /// Un-escapes from Xml
        /// </summary>
        public static string XmlUnescape(string escaped)
        {
            return QuameLix.ControlLibrary.Utils.XmlUnescape(escaped);
        }

        /// <summary>
        /// Encodes a string to be used in XML
        /// </summary>
        public static string XmlEncode(string input)
        {
            var xDoc = new XmlDocument();
            // Must create a root element, and set it's InnerText to have the text escaped
            xDoc.LoadXml("<foo/>");
            // Setting InnerText and reading InnerXml escapes the text once, so "&" ends up as "&amp;".
            xDoc.DocumentElement.InnerText = input;
            return xDoc.DocumentElement.InnerXml;
        }

        /// <summary>
        /// Gets an XML value
        /// </summary>
        public static string GetXmlValueDef(XmlNode node, string attr, string def)
        {
            return QuameLix.CommonUtils.Xml.GetXmlValueDef(node, attr, def);
        }

        /// <summary>
        /// Gets an XML value
        /// </summary>
        internal static string GetXmlValueDef(XElement el, string attr, string def)
        {
            return QuameLix.CommonUtils.Xml.GetXmlValueDef(el, attr, def);
        }

        /// <summary>
        /// Sets an attribute on a node
        /// </summary>
        public static void SetAttribute(XElement el, string attr, string val)
        {
            // Updates an existing attribute; a missing attribute is created.
            var a = el.Attribute(attr);
            if (a != null) a.SetValue(val); else el.Add(new XAttribute(attr, val));
        }

        /// <summary>
        /// Sets an attribute on the root node
        /// </summary>
        public static void SetAttribute(XmlDocument doc, string attr, string val)
        {
            SetAttribute(doc, doc.DocumentElement, attr, val);
        }

        /// <summary>
        /// Sets an attribute on a node
        /// </summary>
        public static void SetAttribute(XmlNode node, string attr, string val)
        {
            SetAttribute(node.OwnerDocument, node, attr, val);
        }

        /// <summary>
        /// Sets an attribute on a node
        /// </summary>
        public static void SetAttribute(XmlDocument doc, XmlNode node, string attr, string val)
        {
            QuameLix.CommonUtils.Xml.SetAttribute(doc, node, attr, val);
        }

        /// <summary>
        /// Sets an attribute on a node in the doc relative to root node
        /// </summary>
        public static System.Xml.XmlNode SetAttribute(XmlDocument doc, string nodePath, string attr, string val)
        {
            return QuameLix.CommonUtils.Xml.SetAttribute(doc, nodePath, attr, val);
        }

        /// <summary>
        /// Removes an attribute if it exists.
        /// </summary>
        public static void RemoveAttribute(XmlDocument doc, XmlNode node, string attr)
        {
            XmlAttribute a = node.Attributes[attr];
            if (a != null)
            {
                node.Attributes.Remove(a);
            }
        }
        /// <summary>
        /// Adds child(ren) to a node in an XML file.
        /// </summary>
        /// <param name="doc">The document to search within.</param>
        /// <param name="nodePath">The relative path to the node to add the child to. The node must already exist, and the child may be added nested by using slashes ('/').</param>
        internal static void AddChild(System.Xml.XmlDocument doc, string nodePath)
        {
            var current = (XmlNode)doc;
            // Empty segments are skipped, so "a//b/" is the same as "a/b".
            foreach (string part in nodePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each segment is evaluated as an XPath expression relative to the current node,
                // so it must be a valid XPath step.
                var sub = current.SelectSingleNode(part);
                if (sub == null)
                {
                    // Segments that do not exist yet are created, so the whole path is built as
                    // needed.
                    sub = doc.CreateElement(part);
                    current.AppendChild(sub);
                }
                current = sub;
            }
        }

        /// <summary>
        /// Gets an XmlNode's value or returns default value if the node does not exist
        /// </summary>
        internal static string GetNodeValueDef(XmlNode node, string def)
        {
            return node == null ? def : node.InnerText;
        }

        /// <summary>
        /// Gets an XML document as a string (true value of Xml document).
        /// </summary>
        internal static string GetXMLAsString(XmlDocument myxml)
        {
            // The writer adds no declaration and no indentation, so the output is the document's
            // own nodes as they stand.
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            myxml.WriteTo(xw);
            string XmlString = sw.ToString();
            return XmlString;
        }

        /// <summary>
        /// Concatenating a string that contains both an apostrophe (single quote) and a quotation mark (double quote) 
        /// Adds quotation (double quote) marks at the beginning and end of the string. 
        /// Each quotation (double quote) mark within the string is surrounded with apostrophes (single quote), 
        /// and each apostrophe (single quote) is surrounded with quotation (double quote) marks 
        /// </summary>
        internal static string GenerateConcatForXPath(string a_xPathQueryString)
        {
            string ls_Return = string.Empty;
            string ls_String = a_xPathQueryString;
            char[] lc_Separators = { '\'', '"' };

            int li_SeparatorLoc = ls_String.IndexOfAny(lc_Separators);

            if (li_SeparatorLoc == -1)
            {
                ls_Return = "'" + ls_String + "'";
            }
            else
            {
                ls_Return = "concat(";

                while (li_SeparatorLoc != -1)
                {
                    string ls_Substring = ls_String.Substring(0, li_SeparatorLoc);
                    // A quote at the very start still adds an empty '' part, which concat treats
                    // as nothing.
                    ls_Return += "'" + ls_Substring + "', ";

                    if (ls_String.Substring(li_SeparatorLoc, 1) == "'")
                    {
                        ls_Return += "\"'\", ";
                    }
                    else
                    {
                        ls_Return += "'\"', ";
                    }

                    // Moves past the quote just handled, so the search continues with the rest of
                    // the text.
                    ls_String = ls_String.Substring(li_SeparatorLoc + 1, ls_String.Length - li_SeparatorLoc - 1);

                    li_SeparatorLoc = ls_String.IndexOfAny(lc_Separators);
                }

                ls_Return += "'" + ls_String + "')";
            }

            return ls_Return;
        }
    }
}
