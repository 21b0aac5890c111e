/*
 * Reads one imageset element's attributes into an HDViewImageSet. Parse finds the element, and
 * Text and Number read each attribute or its default. A missing required attribute, a number that
 * does not parse or an unknown projection throws FormatException, which Parse reports, like
 * XmlException, through ErrorMessage. Levels is copied as given, with 0 by default, for
 * HDViewImageSet.Initialize to work out.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace HDViewSL
{
    // Reads an image set from XML; see the README for the format.
    public class Parser
    {
        /// <summary>
        /// Null unless the last Parse succeeded. Because the object initializer assigns only once
        /// every attribute has been read, a failure partway through leaves it null.
        /// </summary>
        public HDViewImageSet ImageSet { get; private set; }
        public string ErrorMessage { get; private set; }

        // Reads the first imageset element, or with an embedded type such as '//name' the first one
        // at or below the first element of that name. False, with ErrorMessage, where there is none.
        public bool Parse(string xml, Uri baseUri, string embeddedType)
        {
            // Both results are cleared first, so a failed call does not leave the previous call's
            // image set behind.
            ImageSet = null;
            ErrorMessage = null;
            try
            {
                // Null XML becomes an empty string, so XDocument.Parse throws XmlException, which
                // is reported through ErrorMessage.
                XElement element = XDocument.Parse(xml ?? string.Empty).Root;
                if (embeddedType != null)
                {
                    // Only the leading slashes are dropped, so "//hdview" looks for "hdview".
                    // Names are matched with no namespace.
                    element = element.DescendantsAndSelf(embeddedType.TrimStart('/')).FirstOrDefault();
                }
                element = element == null ? null : element.DescendantsAndSelf("imageset").FirstOrDefault();
                if (element == null)
                {
                    ErrorMessage = "The XML holds no imageset element.";
                    return false;
                }

                HDViewProjection projection;
                string projectionName = Text(element, "projection", "perspective");
                if (!Enum.TryParse(projectionName, true, out projection))
                {
                    throw new FormatException(string.Format(CultureInfo.CurrentCulture, "Unknown projection '{0}'.", projectionName));
                }

                // url, width and height have no default, so a missing one throws. Fractions are
                // truncated by the int casts, so width="3000.7" gives 3000.
                ImageSet = new HDViewImageSet
                {
                    TileUrlTemplate = Text(element, "url", null),
                    BaseUri = baseUri,
                    Width = (int)Number(element, "width", null),
                    Height = (int)Number(element, "height", null),
                    TileWidth = (int)Number(element, "tileWidth", 256),
                    TileHeight = (int)Number(element, "tileHeight", 256),
                    TileOverlap = (int)Number(element, "tileOverlap", 0),
                    Levels = (int)Number(element, "levels", 0),
                    MaxZoom = Number(element, "maxZoom", 2),
                    Projection = projection,
                    ThetaMin = Number(element, "thetaMin", 0),
                    ThetaMax = Number(element, "thetaMax", 0),
                    PhiMin = Number(element, "phiMin", 0),
                    PhiMax = Number(element, "phiMax", 0),
                    IsLowerLeftOrigin = string.Equals(Text(element, "origin", "upperLeft"), "lowerLeft", StringComparison.OrdinalIgnoreCase)
                };
                return true;
            }
            catch (XmlException e)
            {
                // Only these two exception types are caught; any other propagates to the caller.
                ErrorMessage = e.Message;
            }
            catch (FormatException e)
            {
                ErrorMessage = e.Message;
            }
            return false;
        }

        // An attribute's text, or the default; a required attribute has none.
        private static string Text(XElement element, string name, string defaultValue)
        {
            // Only a missing attribute takes the default. An attribute that is present but empty
            // is returned as an empty string, which Number then rejects.
            string text = (string)element.Attribute(name) ?? defaultValue;
            if (text == null)
            {
                throw new FormatException(string.Format(CultureInfo.CurrentCulture, "The imageset element has no '{0}' attribute.", name));
            }
            return text;
        }

        private static double Number(XElement element, string name, double? defaultValue)
        {
            // The default is turned into text and parsed back, so defaults and given values take
            // one path: the default 2 for maxZoom becomes "2" and then 2.
            string text = Text(element, name, defaultValue.HasValue ? defaultValue.Value.ToString(CultureInfo.InvariantCulture) : null);
            double value;
            // Float with the invariant culture accepts "-5", "1e3" and surrounding spaces, but not
            // "1,000".
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                throw new FormatException(string.Format(CultureInfo.CurrentCulture, "The '{0}' attribute of the imageset element is not a number: '{1}'.", name, text));
            }
            return value;
        }
    }
}
