/*
 * Reads a node's text or an attribute's value from an XmlDocument by XPath, returning a message
 * that starts with "Error" instead of throwing or returning null when the document, node or
 * attribute is missing.
 */
using System;
using System.Xml;
using System.Linq;

namespace LicensingUI
{
    public static class EMSutil
    {
        public static string GetValueFromXmlNode(XmlDocument xmlDoc, string nodePath)
        {
            if (xmlDoc == null)
            {
                return "Error: xml doc is null";
            }

            XmlNode node = xmlDoc.SelectSingleNode(nodePath);
            if (node != null)
            {
                return node.InnerText;
            }
            else
            {
                // The message names the part of the path after the last backslash; a path with no
                // backslash, such as "/ent/id", is shown whole.
                return "Error getting value from " + nodePath.Split('\\').Last();
            }
        }
        public static string GetValueFromXmlAttribute(XmlDocument xmlDoc, string nodePath, string attribName)
        {
            if (xmlDoc == null)
            {
                return "Error: xml doc is null";
            }

            XmlNode node = xmlDoc.SelectSingleNode(nodePath);
            // Both the node and the named attribute must exist, or the error message is returned.
            if (node != null && node.Attributes[attribName] != null)
            {
                return node.Attributes[attribName].Value;
            }
            else
            {
                return "Error getting attribute from " + nodePath.Split('\\').Last();
            }
        }
    }
}
