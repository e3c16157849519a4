/*
 * Attribute helpers for XML nodes that treat a null node, a node without attributes and a missing
 * attribute all as absent, so callers need no null checks of their own.
 */
using System.Xml;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    static class XmlHelper
    {
        public static bool ContainsAttribute(XmlNode node, string name)
        {
            return node != null && node.Attributes != null && node.Attributes.Count > 0 && node.Attributes[name] != null;
        }

        public static bool TryGetAttributeValue(XmlNode node, string name, out string value)
        {
            if (ContainsAttribute(node, name))
            {
                value = node.Attributes[name].Value;
                return true;
            }
            else
            {
                // The value is empty, not null, when the attribute is absent.
                value = string.Empty;
                return false;
            }
        }

        public static bool IsAttribute(XmlNode node, string name, string value)
        {
            // Uses ordinal, case-sensitive string equality, and returns false when the attribute
            // is absent.
            return ContainsAttribute(node, name) && node.Attributes[name].Value == value;
        }
    }
}
