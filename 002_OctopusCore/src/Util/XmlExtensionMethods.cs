/*
 * Reads optional XML values, returning null instead of throwing when the child element or
 * attribute is absent.
 */
using System.Xml.Linq;

namespace Octopus.Core.Util
{
    public static class XmlExtensionMethods
    {
        public static string? GetOptionalValue(this XElement element, string elementName)
        {
            // Element returns the first child with this name only.
            return element.Element(elementName)?.Value;
        }

        public static string? GetOptionalAttributeValue(this XElement element, string elementName, string attributeName)
        {
            return element.Element(elementName)?.Attribute(attributeName)?.Value;
        }
    }
}
