/*
 * Turns bounding boxes from stream metadata XML into scaled WPF rectangles.
 * ExtractBoundingBoxScale must run first: it reads a tt:Scale element under tt:Transformation and
 * stores its halved absolute factors. GetBoundingBox then multiplies a tt:BoundingBox's edges by
 * those factors, and returns Rect.Empty until a scale exists.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Xml;

namespace SmartSearch.Plugin.Server.Metadata;

internal class BoundBoxHelper
{
    private double _scaleX;
    private double _scaleY;
    /// <summary>
    /// Set once any Scale element is found and never cleared, so later calls keep using the earlier
    /// factors.
    /// </summary>
    private bool _scaleAvailable;

    public void ExtractBoundingBoxScale(XmlNode node, XmlNamespaceManager namespaceManager)
    {
        var transformationNode = node.SelectSingleNode("./tt:Transformation", namespaceManager);
        if (transformationNode == null)
        {
            return;
        }

        var scaleNode = transformationNode.SelectSingleNode("./tt:Scale", namespaceManager);
        if (scaleNode == null)
        {
            return;
        }

        var attributes = scaleNode.Attributes;
        if (attributes == null)
        {
            return;
        }

        var xStr = attributes.GetNamedItem("x")?.Value;
        var yStr = attributes.GetNamedItem("y")?.Value;

        // If x is present but cannot be parsed, TryParse writes 0, which gives every box a zero X
        // and Width.
        // Example: x="-2" becomes 2 through Math.Abs and 1 once halved. A missing attribute keeps
        // the factor as it was.
        if ((xStr != null) && double.TryParse(xStr, NumberStyles.Float, CultureInfo.InvariantCulture, out _scaleX))
        {
            _scaleX = Math.Abs(_scaleX) / 2;
        }


        if ((yStr != null) && double.TryParse(yStr, NumberStyles.Float, CultureInfo.InvariantCulture, out _scaleY))
        {
            _scaleY = Math.Abs(_scaleY) / 2;
        }

        _scaleAvailable = true;
    }

    public Rect GetBoundingBox(XmlNode xmlNode, XmlNamespaceManager namespaceManager)
    {
        var result = Rect.Empty;

        // <tt:BoundingBox left="-0.453125" right="-0.125" top="-0.625" bottom="-0.071991"></tt:BoundingBox>
        var boundingBoxNode = xmlNode.SelectSingleNode("./tt:BoundingBox", namespaceManager);
        if (boundingBoxNode != null)
        {
            // A missing edge stays -1, while an edge that cannot be parsed becomes 0 because
            // TryParse zeroes its out value.
            double x1 = -1;
            double y1 = -1;
            double x2 = -1;
            double y2 = -1;

            var attributes = boundingBoxNode.Attributes;
            var left = attributes?.GetNamedItem("left")?.Value;
            if (left != null)
            {
                double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out x1);
            }

            var top = attributes?.GetNamedItem("top")?.Value;
            if (top != null)
            {
                double.TryParse(top, NumberStyles.Float, CultureInfo.InvariantCulture, out y1);
            }

            var right = attributes?.GetNamedItem("right")?.Value;
            if (right != null)
            {
                double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out x2);
            }

            var bottom = attributes?.GetNamedItem("bottom")?.Value;
            if (bottom != null)
            {
                double.TryParse(bottom, NumberStyles.Float, CultureInfo.InvariantCulture, out y2);
            }

            // If no scale has been extracted, the box is read but discarded, and Rect.Empty is
            // returned.
            if (_scaleAvailable == true)
            {
                // The box spans the two corners whichever way round they are, so a missing edge
                // (-1) still gives a box. Example with factors of 1: left -0.453125 and right
                // -0.125 give X -0.453125 and Width 0.328125.
                result = new Rect(
                    new Point(x1 * _scaleX, y1 * _scaleY),
                    new Point(x2 * _scaleX, y2 * _scaleY));
            }
        }

        return result;
    }
}
