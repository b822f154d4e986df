using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Globalization;
using System.Xml;

namespace ELM.Model
{
    /// <summary>
    /// helper class to simplify the configuration and looking up xml child elements. Exposes
    /// ex methods to handle colors, rects
    /// The generic enum lookups use Enum.TryParse to convert the string value to the desired datatype
    /// optional lookups will return the default value when the child is not found
    /// exceptions will be thrown when mandatory xml child or attribute are missing, or when the values are invalid
    /// </summary>
    public static class XmlHelpers
    {
        /// <summary>
        /// loads xml text and returns the root node
        /// </summary>
        public static XmlNode LoadXmlAndGetMandatoryChild(string xml, string childName)
        {
            // Parsing errors from LoadXml propagate; a missing child throws "Missing mandatory
            // node", so the caller never receives null.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // The lookup is on the document itself, so childName is matched against the root
            // element, case-insensitively.
            return getMandatoryChild(doc, childName);
        }

        // creates an xml child and adds it to the parent
        public static XmlNode createChild(this XmlNode parent, string childName)
        {
            XmlNode child;
            // An element's OwnerDocument is set, but an XmlDocument's own OwnerDocument is null,
            // which is why the document case is checked second.
            if (parent.OwnerDocument != null)
            {
                child = parent.OwnerDocument.CreateElement(childName);
            }
            else if (parent is XmlDocument)
            {
                child = (parent as XmlDocument).CreateElement(childName);
            }
            else
            {
                // Reached for a node with neither an owner document nor document type; nothing is
                // appended in that case.
                throw new Exception("Unable to access the xml document to create child. Make sure the node has a parent document or it is actually the document.");
            }
            // The child is appended even if a same-named child already exists, so repeated calls
            // create duplicates; use getOrCreateChild to reuse one.
            parent.AppendChild(child);
            return child;
        }

        // removes the child element from the parent element
        public static void deleteChild(XmlNode parent, string childName)
        {
            // Only the first case-insensitive match is removed; further duplicates stay in place.
            XmlNode child = getOptionalChild(parent, childName);
            if (child != null)
            {
                parent.RemoveChild(child);
            }
        }

        /// <summary>
        /// gets an xml child or creates the child if it does not exist
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="childName"></param>
        /// <returns></returns>
        public static XmlNode getOrCreateChild(XmlNode parent, string childName)
        {
            // Reuses an existing child of any letter case, so a set after a load keeps the file's
            // original casing instead of adding a second node.
            XmlNode child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                if (parent.OwnerDocument != null)
                {
                    child = parent.OwnerDocument.CreateElement(childName);
                }
                else if (parent is XmlDocument)
                {
                    child = (parent as XmlDocument).CreateElement(childName);
                }
                else
                {
                    throw new Exception("Unable to access the xml document to create child. Make sure the node has a parent document or it is actually the document.");
                }
                parent.AppendChild(child);
            }

            return child;
        }

        public static void setChildValue(XmlNode parent, string childName, byte[] data)
        {
            // Stored as base-64 text; getOptionalChildAsByteArray reverses this. A null array
            // throws from Convert.ToBase64String.
            getOrCreateChild(parent, childName).InnerText = Convert.ToBase64String(data);
        }

        public static void setChildValue(XmlNode parent, string childName, string value)
        {
            getOrCreateChild(parent, childName).InnerText = value;
        }

        public static void setChildValue(XmlNode parent, string childName, Rect value)
        {
            // Attributes are written with the invariant culture, so 1.5 is stored as "1.5"
            // regardless of the machine locale and reads back through getMandatoryAttributeAsRect.
            XmlNode child = getOrCreateChild(parent, childName);
            setAttribute(child, "x", value.X);
            setAttribute(child, "y", value.Y);
            setAttribute(child, "width", value.Width);
            setAttribute(child, "height", value.Height);
        }

        public static void setChildValue(XmlNode parent, string childName, Color value)
        {
            XmlNode child = getOrCreateChild(parent, childName);
            // Only R, G and B are written; alpha is dropped, and the reader always produces an
            // opaque colour through Color.FromRgb.
            setAttribute(child, value);
        }

        public static void setAttribute(this XmlNode node, Color value)
        {
            setAttribute(node, "red", value.R);
            setAttribute(node, "green", value.G);
            setAttribute(node, "blue", value.B);
        }

        public static void setChildValue(XmlNode parent, string childName, bool value)
        {
            // Written as "True" or "False"; Convert.ToBoolean reads either case back.
            getOrCreateChild(parent, childName).InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static void setChildValue(XmlNode parent, string childName, double value)
        {
            // Invariant culture keeps the decimal point a '.', matching the invariant parse in the
            // double getters.
            setChildValue(parent, childName, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// helper to lookup an xml child element and treat it as a string. Returns the defaultValue when the child is not found.
        /// </summary>
        public static string getOptionalChildAsString(XmlNode parent, string childName, string defaultValue)
        {
            XmlNode child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return defaultValue;
            }
            return child.InnerText;
        }

        /// <summary>
        /// helper to lookup an xml child element and treat it as a base-64 encoded string. Returns the defaultValue when the child is not found.
        /// </summary>
        public static byte[] getOptionalChildAsByteArray(XmlNode parent, string childName, byte[] defaultValue)
        {
            XmlNode child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return defaultValue;
            }

            try
            {
                // Malformed base-64 is treated like a missing child and yields defaultValue rather
                // than throwing.
                return Convert.FromBase64String(child.InnerText);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// helper to lookup an xml child element and treat it as a double. Returns the defaultValue when the child is not found.
        /// </summary>
        public static double getOptionalChildAsDouble(XmlNode parent, string childName, double defaultValue)
        {
            XmlNode child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return defaultValue;
            }
            try
            {
                // Any parse failure, including an empty element or a value out of range, falls
                // back to defaultValue.
                return Convert.ToDouble(child.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// helper to lookup an xml child element and treat it as a Color. Returns the defaultValue when the child is not found.
        /// </summary>
        public static Color getOptionalChildAsColor(XmlNode parent, string childName, Color defaultValue)
        {
            // The nullable overload returns null both for a missing child and for missing or
            // unparsable attributes, so both cases give defaultValue.
            return getOptionalChildAsColor(parent, childName) ?? defaultValue;
        }

        /// <summary>
        /// helper to lookup an xml child element and treat it as a Color. Returns null when the child is not found.
        /// </summary>
        public static Nullable<Color> getOptionalChildAsColor(XmlNode parent, string childName)
        {
            XmlNode child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return null;
            }
            try
            {
                // A missing or non-integer attribute throws here and is turned into null by the
                // catch below.
                return getMandatoryAttributeAsColor(child);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// helper to read the red, green and blue attributes of a node as a Color. Throws an exception when missing.
        /// </summary>
        public static Color getMandatoryAttributeAsColor(this XmlNode node)
        {
            int red = getMandatoryAttributeAsInt(node, "red");
            int green = getMandatoryAttributeAsInt(node, "green");
            int blue = getMandatoryAttributeAsInt(node, "blue");
            // The byte casts keep only the low 8 bits with no range check, so red="256" becomes 0
            // and red="-1" becomes 255.
            return Color.FromRgb((byte)red, (byte)green, (byte)blue);
        }

        /// <summary>
        /// helper to lookup an xml child element and treat it as a rect. Returns the defaultValue when the child is not found.
        /// </summary>
        public static Rect getOptionalChildAsRect(XmlNode parent, string childName, Rect defaultValue)
        {
            // As with colours, a child with missing or invalid attributes gives defaultValue, not
            // an exception.
            return getOptionalChildAsRect(parent, childName) ?? defaultValue;
        }

        /// <summary>
        /// helper to lookup an xml child element and treat it as a rect. Returns null when the child is not found.
        /// </summary>
        public static Rect? getOptionalChildAsRect(XmlNode parent, string childName)
        {
            XmlNode child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return null;
            }
            try
            {
                return getMandatoryAttributeAsRect(child);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// helper to lookup an xml child element and treat it as a rect.
        /// </summary>
        public static Rect getMandatoryAttributeAsRect(this XmlNode parent)
        {
            // Despite the summary, this reads x, y, width and height as attributes of the node
            // passed in, not of a child. A negative width or height makes the Rect constructor
            // throw.
            return new Rect(getMandatoryAttributeAsDouble(parent, "x"), getMandatoryAttributeAsDouble(parent, "y"), getMandatoryAttributeAsDouble(parent, "width"), getMandatoryAttributeAsDouble(parent, "height"));
        }


        /// <summary>
        /// helper to lookup an xml child element and treat it as an integer. Returns the defaultValue when the child is not found.
        /// </summary>
        public static int getOptionalChildAsInt(XmlNode parent, string childName, int defaultValue)
        {
            XmlNode child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return defaultValue;
            }
            try
            {
                // Convert.ToInt32 on a string rejects decimals such as "1.5"; those fall back to
                // defaultValue.
                return Convert.ToInt32(child.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// helper to lookup an xml child element and treat it as a bool. Returns the defaultValue when the child is not found.
        /// </summary>
        public static bool getOptionalChildAsBool(XmlNode parent, string childName, bool defaultValue)
        {
            XmlNode child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return defaultValue;
            }
            try
            {
                return Convert.ToBoolean(child.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// helper to lookup an xml child element and treat it as a string. Throws an exception when the child is not found.
        /// </summary>
        public static string getMandatoryChildAsString(XmlNode parent, string childName)
        {
            return getMandatoryChild(parent, childName).InnerText;
        }

        /// <summary>
        /// helper to lookup an xml child element and treat it as a double. Throws an exception when the child is not found.
        /// </summary>
        public static double getMandatoryChildAsDouble(XmlNode parent, string childName)
        {
            XmlNode child = getMandatoryChild(parent, childName);
            try
            {
                return Convert.ToDouble(child.InnerText, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                // The original parse error is kept as the inner exception and the message includes
                // the node's XML for diagnosis.
                throw new Exception("Invalid double value for node: " + child.OuterXml, ex);
            }
        }

        /// <summary>
        /// helper to lookup an xml child element and treat it as a bool. Throws an exception when the child is not found.
        /// </summary>
        public static bool getMandatoryChildAsBool(XmlNode parent, string childName)
        {
            XmlNode child = getMandatoryChild(parent, childName);
            try
            {
                return Convert.ToBoolean(child.InnerText, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new Exception("Invalid bool value for node: " + child.OuterXml, ex);
            }
        }

        /// <summary>
        /// gets an XmlNode with case insensitive comparison
        /// </summary>
        public static XmlNode getMandatoryChild(this XmlNode node, string childName)
        {
            XmlNode child = getChildCaseInsensitive(node, childName);
            if (child == null)
            {
                throw new Exception("Missing mandatory node: " + childName);
            }
            return child;
        }

        /// <summary>
        /// gets an optional XmlNode with case insensitive comparison
        /// </summary>
        public static XmlNode getOptionalChild(this XmlNode node, string childName)
        {
            return getChildCaseInsensitive(node, childName);
        }

        /// <summary>
        /// gets an optional XmlNode with case insensitive comparison
        /// </summary>
        public static XmlNode getChildCaseInsensitive(XmlNode parent, string childName)
        {
            // The exact-name indexer is tried first as the fast path; it returns only element
            // children.
            XmlNode child = parent[childName];
            if (child != null)
            {
                return child;
            }

            // The fallback also walks non-element children, so a text or comment node whose Name
            // matches could in principle be returned; the first match in document order wins.
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (string.Equals(node.Name, childName, StringComparison.OrdinalIgnoreCase))
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as a double. Returns the defaultValue when missing.
        /// </summary>
        public static double getOptionalAttributeAsDouble(this XmlNode node, string attributeName, double defaultValue)
        {
            // An unparsable value is treated the same as a missing attribute and yields
            // defaultValue.
            return getOptionalAttributeAsDouble(node, attributeName) ?? defaultValue;
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as a double. Returns null when missing.
        /// </summary>
        public static Nullable<double> getOptionalAttributeAsDouble(this XmlNode node, string attributeName)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                return null;
            }

            try
            {
                return Convert.ToDouble(attribute.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as a float. Returns the defaultValue when missing.
        /// </summary>
        public static float getOptionalAttributeAsFloat(this XmlNode node, string attributeName, float defaultValue)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                return defaultValue;
            }

            try
            {
                // float.Parse under the invariant culture; an overflowing value or bad text
                // returns defaultValue.
                return float.Parse(attribute.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as an integer. Returns the defaultValue when missing.
        /// </summary>
        public static int getOptionalAttributeAsInt(this XmlNode node, string attributeName, int defaultValue)
        {
            return getOptionalAttributeAsInt(node, attributeName) ?? defaultValue;
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as an int. Returns null when missing.
        /// </summary>
        public static Nullable<int> getOptionalAttributeAsInt(this XmlNode node, string attributeName)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                return null;
            }

            try
            {
                return Convert.ToInt32(attribute.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as enum T. Returns the defaultValue when missing.
        /// </summary>
        public static T getOptionalAttributeAsEnum<T>(this XmlNode node, string attributeName, T defaultValue) where T : struct
        {
            return getOptionalAttributeAsEnum<T>(node, attributeName) ?? defaultValue;
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as enum T. Returns null when missing.
        /// </summary>
        public static Nullable<T> getOptionalAttributeAsEnum<T>(this XmlNode node, string attributeName) where T : struct
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                return null;
            }

            try
            {
                // Matching ignores case, and Enum.TryParse also accepts numeric strings such as
                // "3" even if no member has that value.
                return Enum.TryParse(attribute.InnerText, true, out T val) ? val : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as a string. Returns the defaultValue when missing.
        /// </summary>
        public static string getOptionalAttributeAsString(this XmlNode node, string attributeName, string defaultValue)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                return defaultValue;
            }

            try
            {
                // Reading InnerText of an attribute does not throw in practice, so this
                // effectively always returns the attribute text.
                return attribute.InnerText;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as a boolean. Returns the defaultValue when missing.
        /// </summary>
        public static bool getOptionalAttributeAsBool(this XmlNode node, string attributeName, bool defaultValue)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                return defaultValue;
            }

            try
            {
                return Convert.ToBoolean(attribute.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as enum T. Throws an exception when missing.
        /// </summary>
        public static T getMandatoryAttributeAsEnum<T>(this XmlNode node, string attributeName, T defaultValueIfNotValidEnum) where T : struct
        {
            string str = getMandatoryAttributeAsString(node, attributeName);

            try
            {
                // Only a missing attribute throws; an unknown name gives
                // defaultValueIfNotValidEnum.
                return Enum.TryParse(str, true, out T parsedEnum) ? parsedEnum : defaultValueIfNotValidEnum;
            }
            catch
            {
                return defaultValueIfNotValidEnum;
            }
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as a string. Throws an exception when missing.
        /// </summary>
        public static string getMandatoryAttributeAsString(this XmlNode node, string attributeName)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                throw new Exception("Missing mandatory xml attribute: " + attributeName);
            }

            try
            {
                return attribute.InnerText;
            }
            catch
            {
                throw new Exception("Invalid xml attribute value: " + attributeName);
            }
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as an integer. Throws an exception when missing.
        /// </summary>
        public static int getMandatoryAttributeAsInt(this XmlNode node, string attributeName)

        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                throw new Exception("Missing mandatory xml attribute: " + attributeName);
            }

            try
            {
                // The parse error is replaced by a message naming only the attribute, and the
                // original exception is not attached.
                return Convert.ToInt32(attribute.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                throw new Exception("Invalid xml attribute value: " + attributeName);
            }
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as a bool. Throws an exception when missing.
        /// </summary>
        public static bool getMandatoryAttributeAsBool(this XmlNode node, string attributeName)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                throw new Exception("Missing mandatory xml attribute: " + attributeName);
            }

            try
            {
                return Convert.ToBoolean(attribute.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                throw new Exception("Invalid xml attribute value: " + attributeName);
            }
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as a double. Throws an exception when missing.
        /// </summary>
        public static double getMandatoryAttributeAsDouble(this XmlNode node, string attributeName)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                throw new Exception("Missing mandatory xml attribute: " + attributeName);
            }

            try
            {
                return Convert.ToDouble(attribute.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                throw new Exception("Invalid xml attribute value: " + attributeName);
            }
        }

        /// <summary>
        /// helper to lookup a xml attribute and treat it as a float. Throws an exception when missing.
        /// </summary>
        public static float getMandatoryAttributeAsFloat(this XmlNode node, string attributeName)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                throw new Exception("Missing mandatory xml attribute: " + attributeName);
            }

            try
            {
                return float.Parse(attribute.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                throw new Exception("Invalid xml attribute value: " + attributeName);
            }
        }

        /// <summary>
        /// returns the attribute with the defined name, or null if not found. The lookup is done with case insensitive comparison.
        /// </summary>
        public static XmlAttribute getAttributeCaseInsensitive(XmlNode node, string attributeName)
        {
            // A node without attributes (for example a text node) has a null Attributes
            // collection, so this dereference throws for such nodes.
            XmlAttribute attribute = node.Attributes[attributeName];
            if (attribute != null)
            {
                return attribute;
            }

            // Linear scan for a case-insensitive match; the first match in attribute order wins.
            foreach (XmlAttribute attr in node.Attributes)
            {
                if (string.Equals(attr.Name, attributeName, StringComparison.OrdinalIgnoreCase))
                {
                    return attr;
                }
            }
            return null;
        }

        // removes the attribute from the child element
        public static void deleteAttribute(XmlNode node, string attributeName)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute != null)
            {
                node.Attributes.Remove(attribute);
            }
        }

        public static void setAttribute(this XmlNode node, string attributeName, string value)
        {
            bool newAttr = false;
            
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                // Requires the node to have an OwnerDocument; it is null for an XmlDocument, so
                // attributes cannot be set on the document node.
                attribute = node.OwnerDocument.CreateAttribute(attributeName);
                newAttr = true;
            }
            // An existing attribute keeps its original name casing; only its value is replaced.
            attribute.Value = value;

            if (newAttr)
            {
                // Appended after the value is set, so the attribute is never present with an empty
                // value.
                node.Attributes.Append(attribute);
            }
        }

        public static void setAttribute(this XmlNode node, string attributeName, int value)
        {
            setAttribute(node, attributeName, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void setAttribute(this XmlNode node, string attributeName, bool value)
        {
            setAttribute(node, attributeName, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void setAttribute(this XmlNode node, string attributeName, double value)
        {
            setAttribute(node, attributeName, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void setAttribute(this XmlNode node, string attributeName, float value)
        {
            setAttribute(node, attributeName, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void setAttribute(this XmlNode node, string attributeName, long value)
        {
            setAttribute(node, attributeName, value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
