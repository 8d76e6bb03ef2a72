using SmartSearch.Plugin.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;

namespace SmartSearch.Plugin.Server.Metadata
{
    public class MetadataParser
    {
        public delegate void InvokeMetadata(ObjectData metadata);

        private InvokeMetadata _invokeMetadata;
        private readonly XmlDocument _xmlDocument;
        private readonly XmlNamespaceManager _namespaceManager;

        public MetadataParser()
        {
            _xmlDocument = new XmlDocument();
            XmlNameTable nameTable = _xmlDocument.NameTable;
            _namespaceManager = new XmlNamespaceManager(nameTable);
            // XPath matches by namespace URI, so incoming documents may use any prefixes as long
            // as the URIs match.
            _namespaceManager.AddNamespace("tt", "http://www.onvif.org/ver10/schema");
            _namespaceManager.AddNamespace("wsnt", "http://docs.oasis-open.org/wsn/b-2");
            _namespaceManager.AddNamespace("tns1", "http://www.onvif.org/ver10/topics");
            _namespaceManager.AddNamespace("fc", "http://www.onvif.org/ver20/analytics/humanface");
            _namespaceManager.AddNamespace("bd", "http://www.onvif.org/ver20/analytics/humanbody");
        }

        /// <summary>
        /// A null callback is allowed; records are then only returned, not pushed.
        /// </summary>
        public void SetInvokeMetadata(InvokeMetadata invokeMetadata)
        {
            _invokeMetadata = invokeMetadata;
        }

        public List<ObjectData> ParseMetadata(string data)
        {
            try
            {
                // LoadXml replaces the content of the one document this parser owns, so each call
                // discards the previous frame.
                _xmlDocument.LoadXml(data);
            }
            catch (XmlException ex)
            {
                // 增加异常日志以及数据内容预览
                string head = data == null ? "null" : string.Join(" ", data.Take(32).Select(c => ((int)c).ToString("X2")));
                // The head shows the first 32 characters as hex code units; for example, '<'
                // appears as 3C. Null input is logged as "null" with length 0.
                StaticLogger.Error(string.Format("ParseMetadata Exception: {0} len:{1} head:{2}", ex.Message, data?.Length ?? 0, head));
                // Malformed XML gives an empty list, and the callback is never invoked.
                return new List<ObjectData>();
            }
            XmlElement documentElement = _xmlDocument.DocumentElement;
            // Objects without ObjectId, GUID or Appearance are skipped, so the list can be shorter
            // than the number of Object elements.
            List<ObjectData> metadatas = new List<ObjectData>(8);
            ParseObjectMetadata(documentElement, _namespaceManager, ref metadatas);
            return metadatas;
        }

        private void ParseObjectMetadata(XmlElement root, XmlNamespaceManager namespaceManager, ref List<ObjectData> metadatas)
        {
            // Only a direct child VideoAnalytics of the root and its first Frame are read. Any
            // later Frame elements in the same document are ignored.
            XmlNode xmlNode = root.SelectSingleNode("./tt:VideoAnalytics", namespaceManager);
            if (xmlNode == null)
            {
                return;
            }
            xmlNode = xmlNode.SelectSingleNode("./tt:Frame", namespaceManager);
            if (xmlNode == null)
            {
                return;
            }
            BoundBoxHelper boundBoxHelper = new BoundBoxHelper();
            // The frame-level scale is extracted before the objects are walked. The same helper is
            // then reused for every object in the frame.
            boundBoxHelper.ExtractBoundingBoxScale(xmlNode, namespaceManager);
            DateTime utcTime = DateTime.MinValue;
            string dt = xmlNode.Attributes?.GetNamedItem("UtcTime")?.Value;
            // A timestamp without an offset is read as UTC. A missing or invalid timestamp leaves
            // DateTime.MinValue.
            if (dt != null && DateTimeOffset.TryParse(dt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var res2))
            {
                utcTime = res2.UtcDateTime;
            }
            // A missing or unparsable value leaves the deviation at 0, which enables the
            // per-appearance fallback below.
            uint.TryParse(GetSimpleItemValue(xmlNode, "DeviationTime", namespaceManager), out var deviation);
            XmlNodeList xmlNodeList = xmlNode.SelectNodes("./tt:Object", namespaceManager);
            if (xmlNodeList == null)
            {
                return;
            }
            foreach (XmlNode item in xmlNodeList)
            {
                ObjectData metadata = new ObjectData();
                metadata.analyticsTime = deviation;
                metadata.dateTime = utcTime;
                XmlAttributeCollection attributes = item.Attributes;
                string text = attributes?.GetNamedItem("ObjectId")?.Value;
                if (!string.IsNullOrEmpty(text))
                {
                    metadata.objectId = text;
                    string guid = attributes?.GetNamedItem("GUID")?.Value;
                    if (!string.IsNullOrEmpty(guid))
                    {
                        metadata.guid = guid;
                        XmlNode xmlNode2 = item.SelectSingleNode("./tt:Appearance", namespaceManager);
                        if (xmlNode2 != null)
                        {
                            // The scale is extracted again for each appearance before any of its
                            // plate, vehicle or shape boxes are read. Keep this call ahead of
                            // those parsers.
                            boundBoxHelper.ExtractBoundingBoxScale(xmlNode2, namespaceManager);
                            metadata.likelihood = GetLikelihood(xmlNode2, namespaceManager, ref metadata);
                            // The frame-level DeviationTime takes priority. The Data item under
                            // Appearance is consulted only when the frame value is missing,
                            // unparsable or 0.
                            if (metadata.analyticsTime == 0)
                            {
                                metadata.analyticsTime = GetDeviationTime(xmlNode2, namespaceManager);
                            }
                            // The plate, vehicle, face and body sections each set objType when
                            // present, so a later section overrides an earlier one. Face is parsed
                            // before body, so a hat found on the face is kept by ParseHumanBody.
                            XmlNode xmlNode3 = xmlNode2.SelectSingleNode("./tt:LicensePlateInfo", namespaceManager);
                            if (xmlNode3 != null)
                            {
                                ParseLicensePlateInfo(xmlNode3, namespaceManager, boundBoxHelper, ref metadata);
                            }
                            XmlNode xmlNode4 = xmlNode2.SelectSingleNode("./tt:VehicleInfo", namespaceManager);
                            if (xmlNode4 != null)
                            {
                                ParseVehicleInfo(xmlNode4, xmlNode2, item, namespaceManager, boundBoxHelper, ref metadata);
                            }
                            XmlNode xmlNode5 = xmlNode2.SelectSingleNode("./tt:HumanFace", namespaceManager);
                            if (xmlNode5 != null)
                            {
                                ParseHumanFace(xmlNode5, namespaceManager, ref metadata);
                            }
                            XmlNode xmlNode6 = xmlNode2.SelectSingleNode("./tt:HumanBody", namespaceManager);
                            if (xmlNode6 != null)
                            {
                                ParseHumanBody(xmlNode6, namespaceManager, ref metadata);
                            }
                            var (objectImageUrl, objectImage) = GetImageReferenceUrl(xmlNode2, namespaceManager);
                            metadata.imageUrl = objectImageUrl;
                            metadata.image = objectImage;
                            // Shape runs last. For vehicles and humans its bounding box replaces
                            // any box set earlier, such as the vehicleBox from VehicleInfo.
                            XmlNode xmlNode7 = xmlNode2.SelectSingleNode("./tt:Shape", namespaceManager);
                            if (xmlNode7 != null)
                            {
                                ParseShapeInfo(xmlNode7, namespaceManager, boundBoxHelper, ref metadata);
                            }
                            // The callback receives the record before it is added to the returned
                            // list. Only objects with ObjectId, GUID and Appearance reach this
                            // point.
                            _invokeMetadata?.Invoke(metadata);
                            metadatas.Add(metadata);
                        }
                    }
                }
            }
        }

        private string GetSimpleItemValue(XmlNode child, string name, XmlNamespaceManager namespaceManager)
        {
            XmlNodeList xmlNodeList = child.SelectNodes("./tt:SimpleItem", namespaceManager);
            if (xmlNodeList == null)
            {
                return string.Empty;
            }
            foreach (XmlNode item in xmlNodeList)
            {
                XmlAttributeCollection attributes = item.Attributes;
                if (attributes != null)
                {
                    string text = attributes.GetNamedItem("Name")?.Value;
                    // The match is by substring, and the first match in document order wins. For
                    // example, asking for "Time" also matches an item named "DeviationTime".
                    if (!string.IsNullOrEmpty(text) && text.IndexOf(name, StringComparison.Ordinal) >= 0)
                    {
                        // Special case for the name "Is": an item whose Name contains "Is" but
                        // does not start with it returns "true" without reading its Value. An item
                        // whose Name starts with "Is" goes on to the normal Value lookup.
                        if (name == "Is" && text.Length >= name.Length && !text.StartsWith(name, StringComparison.Ordinal))
                        {
                            return "true";
                        }
                        string value = attributes.GetNamedItem("Value")?.Value;
                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
            }
            return string.Empty;
        }

        private uint GetDeviationTime(XmlNode child, XmlNamespaceManager namespaceManager)
        {
            XmlNode xmlNode = child.SelectSingleNode("./tt:Data", namespaceManager);
            if (xmlNode == null)
            {
                return 0u;
            }
            XmlNodeList xmlNodeList = xmlNode.SelectNodes("./tt:SimpleItem", namespaceManager);
            if (xmlNodeList == null)
            {
                return 0u;
            }
            foreach (XmlNode item in xmlNodeList)
            {
                XmlAttributeCollection attributes = item.Attributes;
                if (attributes != null && attributes.GetNamedItem("Name")?.Value == "DeviationTime")
                {
                    string text = attributes.GetNamedItem("Value")?.Value;
                    if (IsValid(text))
                    {
                        // Only the first DeviationTime item is considered. An invalid or
                        // unparsable value gives 0 rather than a later match.
                        uint.TryParse(text, out var result);
                        return result;
                    }
                    break;
                }
            }
            return 0u;
        }

        private double GetLikelihood(XmlNode child, XmlNamespaceManager namespaceManager, ref ObjectData metadata)
        {
            double result = 0.0;
            XmlNode xmlNode = child.SelectSingleNode("./tt:Class", namespaceManager);
            if (xmlNode == null)
            {
                return result;
            }
            XmlNode xmlNode2 = xmlNode.SelectSingleNode("./tt:ClassCandidate", namespaceManager);
            if (xmlNode2 == null)
            {
                xmlNode2 = xmlNode;
            }
            XmlNode xmlNode3 = xmlNode2.SelectSingleNode("./tt:Type", namespaceManager);
            if (xmlNode3 == null)
            {
                return result;
            }
            string text = xmlNode3.InnerText;
            if (IsValid(text))
            {
                // TryGetValue writes the default value into objType when the text is not in the
                // map. So an unknown type string still overwrites objType.
                ObjectData.DicObjType.TryGetValue(text, out var value);
                metadata.objType = value;
            }
            string text2 = xmlNode3.Attributes?.GetNamedItem("Likelihood")?.Value;
            if (text2 == null)
            {
                return result;
            }
            // Values of 1 or more are taken as percentages. For example, 85 becomes 0.85 and 1
            // becomes 0.01, while 0.85 is kept as is. If parsing fails, the result is 0.
            if (double.TryParse(text2, out result) && result >= 1.0)
            {
                result /= 100.0;
            }
            return result;
        }

        private void ParseLicensePlateInfo(XmlNode plateInfo, XmlNamespaceManager namespaceManager, BoundBoxHelper boxHelper, ref ObjectData metadata)
        {
            // A plate alone is enough to mark the object as a vehicle, even without VehicleInfo.
            metadata.objType = ObjType.ObjType_Vehicle;
            XmlNode xmlNode = plateInfo.SelectSingleNode("./tt:PlateNumber", namespaceManager);
            string text;
            if (xmlNode != null)
            {
                text = xmlNode.InnerText;
                if (IsValid(text))
                {
                    metadata.vehicle.plateNumber = text;
                }
            }
            XmlNode xmlNode2 = plateInfo.SelectSingleNode("./tt:PlateType", namespaceManager);
            string text2;
            if (xmlNode2 != null)
            {
                text2 = xmlNode2.InnerText;
                if (IsValid(text2))
                {
                    // Checks run by substring in a fixed order, so a value containing both "Black"
                    // and "White" becomes Black. Anything else leaves plateType unchanged.
                    if (text2.IndexOf("Black", StringComparison.Ordinal) >= 0)
                    {
                        metadata.vehicle.plateType = PlateType.Black;
                    }
                    else if (text2.IndexOf("White", StringComparison.Ordinal) >= 0)
                    {
                        metadata.vehicle.plateType = PlateType.White;
                    }
                    else if (text2.IndexOf("Visitor", StringComparison.Ordinal) >= 0)
                    {
                        metadata.vehicle.plateType = PlateType.Visitor;
                    }
                }
            }
            XmlNode xmlNode3 = plateInfo.SelectSingleNode("./tt:CountryCode", namespaceManager);
            string text3;
            if (xmlNode3 != null)
            {
                text3 = xmlNode3.InnerText;
                if (IsValid(text3))
                {
                    metadata.vehicle.countryCode = text3;
                }
            }
            XmlNode xmlNode4 = plateInfo.SelectSingleNode("./tt:Color", namespaceManager);
            if (xmlNode4 != null)
            {
                // The XPath selects an attribute literally named "__anyAttribute". When that
                // attribute is present, ColorCluster is not consulted at all.
                XmlNode xmlNode5 = xmlNode4.SelectSingleNode("./@__anyAttribute", namespaceManager);
                if (xmlNode5 != null)
                {
                    string value = xmlNode5.Value;
                    if (IsValid(value))
                    {
                        metadata.vehicle.plateColor = value;
                    }
                }
                else
                {
                    XmlNode xmlNode6 = xmlNode4.SelectSingleNode("./tt:ColorCluster/tt:Color", namespaceManager);
                    if (xmlNode6 != null)
                    {
                        XmlAttributeCollection attributes = xmlNode6.Attributes;
                        if (attributes != null)
                        {
                            string text4 = attributes.GetNamedItem("ColorName")?.Value;
                            if (IsValid(text4))
                            {
                                metadata.vehicle.plateColor = text4;
                            }
                        }
                    }
                }
            }
            // The plate box is read with the scale extracted from the current appearance.
            Rect boundingBox = boxHelper.GetBoundingBox(plateInfo, namespaceManager);
            metadata.vehicle.plateBox = boundingBox;
            var (Item1, Item2) = GetImageReferenceUrl(plateInfo, namespaceManager);
            metadata.vehicle.plateImageUrl = Item1;
            metadata.vehicle.plateImage = Item2;
        }

        private void ParseVehicleInfo(XmlNode vehicleInfo, XmlNode appearance, XmlNode obj, XmlNamespaceManager namespaceManager, BoundBoxHelper boxHelper, ref ObjectData metadata)
        {
            metadata.objType = ObjType.ObjType_Vehicle;
            string type = vehicleInfo.SelectSingleNode("./tt:Type", namespaceManager)?.InnerText;
            if (type != null && IsValid(type))
            {
                // Only a recognised type string changes vehicleType. An unrecognised one still
                // writes None.
                metadata.vehicle.vehicleType = GetVehicleType(type);
            }
            XmlNode xmlNode = vehicleInfo.SelectSingleNode("./tt:Brand", namespaceManager);
            string text;
            if (xmlNode != null)
            {
                text = xmlNode.InnerText;
                if (IsValid(text))
                {
                    // Case-insensitive "infinity" is normalised to "INFINITI". Other brands are
                    // stored exactly as received.
                    if (string.Compare(text, "infinity", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        text = "INFINITI";
                    }
                    metadata.vehicle.brand = text;
                }
            }
            XmlNode xmlNode2 = vehicleInfo.SelectSingleNode("./tt:Color", namespaceManager);
            if (xmlNode2 != null)
            {
                // Same rule as for the plate colour: the "__anyAttribute" attribute takes
                // precedence over ColorCluster.
                XmlNode xmlNode3 = xmlNode2.SelectSingleNode("./@__anyAttribute", namespaceManager);
                if (xmlNode3 != null)
                {
                    string value = xmlNode3.Value;
                    if (IsValid(value))
                    {
                        metadata.vehicle.vehicleColor = value;
                    }
                }
                else
                {
                    XmlNode xmlNode4 = xmlNode2.SelectSingleNode("./tt:ColorCluster/tt:Color", namespaceManager);
                    if (xmlNode4 != null)
                    {
                        XmlAttributeCollection attributes = xmlNode4.Attributes;
                        if (attributes != null)
                        {
                            string text2 = attributes.GetNamedItem("ColorName")?.Value;
                            if (IsValid(text2))
                            {
                                metadata.vehicle.vehicleColor = text2;
                            }
                            string text3 = attributes.GetNamedItem("Likelihood")?.Value;
                            if (text3 != null)
                            {
                                // A failed parse writes 0 into the likelihood, because the out
                                // argument is always assigned.
                                double.TryParse(text3, out metadata.vehicle.vehicleColorLikelihood);
                            }
                        }
                    }
                }
            }
            Rect boundingBox = boxHelper.GetBoundingBox(vehicleInfo, namespaceManager);
            metadata.vehicle.vehicleBox = boundingBox;
            XmlNode xmlNode5 = appearance.SelectSingleNode("./tt:Data", namespaceManager);
            if (xmlNode5 != null)
            {
                foreach (XmlNode item in xmlNode5.SelectNodes("./tt:SimpleItem", namespaceManager))
                {
                    XmlAttributeCollection attributes2 = item.Attributes;
                    if (attributes2 == null)
                    {
                        continue;
                    }
                    string text4 = attributes2.GetNamedItem("Name")?.Value;
                    if (text4 == "VehicleDirection")
                    {
                        string text5 = attributes2.GetNamedItem("Value")?.Value;
                        if (IsValid(text5))
                        {
                            if (text5 == "Approach")
                            {
                                metadata.vehicle.direction = VehicleDirection.Approach;
                            }
                            else if (text5 == "Away")
                            {
                                metadata.vehicle.direction = VehicleDirection.Away;
                            }
                        }
                    }
                    else if (text4 == "VehicleSpeed")
                    {
                        string value2 = attributes2.GetNamedItem("Value")?.Value;
                        if (IsValid(value2))
                        {
                            metadata.vehicle.speed = value2;
                        }
                    }
                    else if (text4 == "AdrPlate")
                    {
                        string value3 = attributes2.GetNamedItem("Value")?.Value;
                        if (IsValid(value3))
                        {
                            metadata.vehicle.plateAdr = value3;
                        }
                    }
                    else if (text4 == "DetectionRegion")
                    {
                        string value4 = attributes2.GetNamedItem("Value")?.Value;
                        // A region of "-1" is treated as no region and leaves the field unset.
                        if (IsValid(value4) && !(value4 == "-1"))
                        {
                            metadata.vehicle.region = value4;
                        }
                    }

                }
            }
            // The Extension properties are read after the Data items, so an AdrPlate here
            // overrides one found in Data.
            XmlNode xmlNode6 = obj.SelectSingleNode("./tt:Extension", namespaceManager);
            if (xmlNode6 != null)
            {
                // These paths carry no prefix, so they match only Properties and Property elements
                // that are in no namespace.
                XmlNode xmlNode7 = xmlNode6.SelectSingleNode("./Properties", namespaceManager);
                if (xmlNode7 != null)
                {
                    foreach (XmlNode item2 in xmlNode7.SelectNodes("./Property", namespaceManager))
                    {
                        string text6 = item2.Attributes?.GetNamedItem("name")?.Value;
                        if (text6 == "AdrPlate")
                        {
                            string text7 = item2.InnerText;
                            if (IsValid(text7))
                            {
                                metadata.vehicle.plateAdr = text7;
                            }
                        }
                        else if (text6 == "AdrPlateImageRef")
                        {
                            string text8 = item2.InnerText;
                            if (IsValid(text8))
                            {
                                metadata.vehicle.adrImageUrl = text8;
                            }
                        }
                        else if (text6 == "AdrPlateImage")
                        {
                            string text9 = item2.InnerText;
                            if (IsValid(text9))
                            {
                                metadata.vehicle.adrImage = text9;
                            }
                        }
                    }
                }
            }
            var (Item1, Item2) = GetImageReferenceUrl(vehicleInfo, namespaceManager);
            metadata.vehicle.vehicleImageUrl = Item1;
            metadata.vehicle.vehicleImage = Item2;
        }

        private void ParseHumanFace(XmlNode child, XmlNamespaceManager namespaceManager, ref ObjectData metadata)
        {
            metadata.objType = ObjType.ObjType_Human;
            ParseFaceAttributes(child, namespaceManager, ref metadata);
            var (Item1, Item2) = GetImageReferenceUrl(child, namespaceManager);
            metadata.human.faceImageUrl = Item1;
            metadata.human.faceImage = Item2;
        }

        private void ParseHumanBody(XmlNode child, XmlNamespaceManager namespaceManager, ref ObjectData metadata)
        {
            metadata.objType = ObjType.ObjType_Human;
            // Without Clothing, this method returns early, and neither accessories nor images are
            // read for the body.
            XmlNode xmlNode2 = child.SelectSingleNode("./bd:Clothing", namespaceManager);
            if (xmlNode2 == null)
            {
                return;
            }
            ParseBodyColor(xmlNode2, namespaceManager, "./bd:Tops", ref metadata.human.topColorLikelihood, ref metadata.human.topColorName);
            ParseBodyColor(xmlNode2, namespaceManager, "./bd:Bottoms", ref metadata.human.bottomColorLikelihood, ref metadata.human.bottomColorName);
            // Body accessories may be in the tt or the humanface namespace.
            XmlNode accessory = child.SelectSingleNode("./tt:Accessory", namespaceManager) ?? child.SelectSingleNode("./fc:Accessory", namespaceManager);
            if (accessory != null)
            {
                string parseWearFieldClosure(string xpath)
                {
                    string wearFieldValue = null;
                    XmlNode xmlNode3 = accessory.SelectSingleNode("./tt:" + xpath, namespaceManager) ?? accessory.SelectSingleNode("./fc:" + xpath, namespaceManager);
                    if (xmlNode3 != null)
                    {
                        XmlNode xmlNode4 = xmlNode3.SelectSingleNode("./tt:Wear", namespaceManager) ?? xmlNode3.SelectSingleNode("./fc:Wear", namespaceManager);
                        if (xmlNode4 != null)
                        {
                            string text = xmlNode4.InnerText;
                            if (IsValid(text))
                            {
                                text = text.ToLower();
                                if (text == "true")
                                {
                                    wearFieldValue = WearType.Present;
                                }
                                else if (text == "false")
                                {
                                    wearFieldValue = WearType.Absent;
                                }
                            }
                        }
                    }
                    return wearFieldValue;
                }

                // This loop body runs at most once. It only fills the hat when the face section
                // has not already set one, and a missing Wear value leaves it null.
                while (true)
                {
                    if (metadata.human.hat != null)
                    {
                        break;
                    }
                    string value3 = parseWearFieldClosure("Hat");
                    if (value3 == null)
                    {
                        break;
                    }
                    metadata.human.hat = value3;
                    break;
                }
            }
            var (Item1, Item2) = GetImageReferenceUrl(child, namespaceManager);
            metadata.human.humanImageUrl = Item1;
            metadata.human.humanImage = Item2;
        }

        private void ParseShapeInfo(XmlNode shape, XmlNamespaceManager namespaceManager, BoundBoxHelper boxHelper, ref ObjectData metadata)
        {
            if (metadata.objType == ObjType.ObjType_None)
            {
                // The shape's ObjectType is used only when no earlier section set a type. An
                // unknown value still writes the default through TryGetValue.
                XmlNode xmlNode = shape.SelectSingleNode("./tt:Extension", namespaceManager)?.SelectSingleNode("./tt:ShapeDescriptorExtension", namespaceManager)?.SelectSingleNode("./tt:ObjectType", namespaceManager);
                if (xmlNode != null)
                {
                    string text = xmlNode.InnerText;
                    if (IsValid(text))
                    {
                        ObjectData.DicObjType.TryGetValue(text, out metadata.objType);
                    }
                }
            }
            Rect boundingBox = boxHelper.GetBoundingBox(shape, namespaceManager);
            // For types other than vehicle and human, the shape box is discarded.
            switch (metadata.objType)
            {
                case ObjType.ObjType_Vehicle:
                    metadata.vehicle.vehicleBox = boundingBox;
                    break;
                case ObjType.ObjType_Human:
                    metadata.human.humanBox = boundingBox;
                    break;
            }
        }

        /// <summary>
        /// Null, empty and "-" all count as no value, which "-" placeholders rely on.
        /// </summary>
        private bool IsValid(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                return text != "-";
            }
            return false;
        }

        /// <summary>
        /// The URL is null when absent, but the image is an empty string when absent. Callers see
        /// these two different empty states.
        /// </summary>
        private (string url, string image) GetImageReferenceUrl(XmlNode child, XmlNamespaceManager namespaceManager)
        {
            string item = null;
            string item2 = string.Empty;
            if (child == null)
            {
                return (item, item2);
            }
            XmlNode xmlNode = child.SelectSingleNode("./tt:ImageRef", namespaceManager);
            if (xmlNode != null)
            {
                string url = xmlNode.InnerText;
                if (IsValid(url))
                {
                    item = url;
                }
            }
            XmlNode xmlNode2 = child.SelectSingleNode("./tt:Image", namespaceManager);
            if (xmlNode2 != null)
            {
                string image = xmlNode2.InnerText;
                if (IsValid(image))
                {
                    item2 = image;
                }
            }
            return (item, item2);
        }

        private void ParseFaceAttributes(XmlNode child, XmlNamespaceManager namespaceManager, ref ObjectData metadata)
        {
            // Face elements may use either the tt or the humanface namespace, and tt is tried
            // first.
            XmlNode xmlNode = child.SelectSingleNode("./tt:Age", namespaceManager) ?? child.SelectSingleNode("./fc:Age", namespaceManager);
            if (xmlNode != null)
            {
                // "Other" is the default when Age exists but Min is missing, not an integer, or
                // negative. The bands are 0–12 Child, 13–17 Teenager, 18–39 Adult, 40–59
                // Middle-aged and 60+ Senior; for example, Min 45 gives "Middle-aged".
                metadata.human.age = "Other";
                XmlNode xmlNode2 = xmlNode.SelectSingleNode("./tt:Min", namespaceManager);
                if (xmlNode2 != null)
                {
                    string text = xmlNode2.InnerText;
                    if (IsValid(text) && int.TryParse(text, out var result) && result >= 0)
                    {
                        if (result <= 12)
                        {
                            metadata.human.age = "Child";
                        }
                        else if (result <= 17)
                        {
                            metadata.human.age = "Teenager";
                        }
                        else if (result <= 39)
                        {
                            metadata.human.age = "Adult";
                        }
                        else if (result <= 59)
                        {
                            metadata.human.age = "Middle-aged";
                        }
                        else if (result > 59)
                        {
                            metadata.human.age = "Senior";
                        }
                    }
                }
            }
            XmlNode xmlNode3 = child.SelectSingleNode("./tt:Gender", namespaceManager) ?? child.SelectSingleNode("./fc:Gender", namespaceManager);
            if (xmlNode3 != null)
            {
                string text2 = xmlNode3.InnerText;
                if (IsValid(text2))
                {
                    metadata.human.gender = text2;
                }
            }
            XmlNode accessory = child.SelectSingleNode("./tt:Accessory", namespaceManager) ?? child.SelectSingleNode("./fc:Accessory", namespaceManager);
            if (accessory != null)
            {
                Func<string, string> parseWearField = delegate (string xpath)
                {
                    string wearFieldValue = null;
                    XmlNode xmlNode4 = accessory.SelectSingleNode("./tt:" + xpath, namespaceManager) ?? accessory.SelectSingleNode("./fc:" + xpath, namespaceManager);
                    if (xmlNode4 != null)
                    {
                        XmlNode xmlNode5 = xmlNode4.SelectSingleNode("./tt:Wear", namespaceManager) ?? xmlNode4.SelectSingleNode("./fc:Wear", namespaceManager);
                        if (xmlNode5 != null)
                        {
                            string text3 = xmlNode5.InnerText;
                            if (IsValid(text3))
                            {
                                text3 = text3.ToLower();
                                if (text3 == "true")
                                {
                                    wearFieldValue = WearType.Present;
                                }
                                else if (text3 == "false")
                                {
                                    wearFieldValue = WearType.Absent;
                                }
                            }
                        }
                    }
                    return wearFieldValue;
                };
                // All five fields are assigned whenever Accessory exists. An accessory that is
                // missing, or a Wear that is neither true nor false, gives null.
                metadata.human.mask = parseWearField("Mask");
                metadata.human.hat = parseWearField("Hat");
                metadata.human.glasses = parseWearField("Opticals");
                metadata.human.helmet = parseWearField("Helmet");
                metadata.human.vest = parseWearField("Vest");
            }
        }

        private void ParseBodyColor(XmlNode child, XmlNamespaceManager namespaceManager, string xpath, ref double likelihood, ref string name)
        {
            XmlNode xmlNode = child.SelectSingleNode(xpath, namespaceManager)?.SelectSingleNode("./tt:Color", namespaceManager)?.SelectSingleNode("./tt:ColorCluster", namespaceManager)?.SelectSingleNode("./tt:Color", namespaceManager);
            if (xmlNode == null)
            {
                return;
            }
            XmlAttributeCollection attributes = xmlNode.Attributes;
            if (attributes != null)
            {
                string text = attributes.GetNamedItem("Likelihood")?.Value;
                if (text != null)
                {
                    // A Likelihood that is present but unparsable resets the value to 0, since
                    // TryParse always assigns its out argument.
                    double.TryParse(text, out likelihood);
                }
                string text2 = attributes.GetNamedItem("ColorName")?.Value;
                if (IsValid(text2))
                {
                    name = text2;
                }
            }
        }

        private string GetVehicleType(string type)
        {
            // Matching is case-insensitive, so "SUV" and "suv" both map to SUV. Any unlisted type
            // maps to None.
            switch (type.ToLower())
            {
                case "bicycle":
                    return VehicleType.Bicycle;
                case "motorcycle":
                    return VehicleType.Motorcycle;
                case "scooter":
                    return VehicleType.Scooter;
                case "e-scooter":
                    return VehicleType.EScooter;
                case "ambulance":
                    return VehicleType.Ambulance;
                case "fire engine":
                    return VehicleType.FireEngine;
                case "car":
                    return VehicleType.Car;
                case "suv":
                    return VehicleType.SUV;
                case "mpv":
                    return VehicleType.MPV;
                case "van":
                    return VehicleType.Van;
                case "pick-up":
                    return VehicleType.Pickup;
                case "bus":
                    return VehicleType.Bus;
                case "mini truck":
                    return VehicleType.MiniTruck;
                case "truck":
                    return VehicleType.Truck;
                case "trailer":
                    return VehicleType.Trailer;
                default:
                    return VehicleType.None;
            }
        }
    }
}
