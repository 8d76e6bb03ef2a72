/*
 * Turns an XML video-analytics metadata text into a list of ObjectData records, one for each
 * accepted tt:Object inside the root's tt:VideoAnalytics/tt:Frame. ParseMetadata loads the text
 * into a reused XmlDocument and hands the root element to ParseObjectMetadata. That method reads
 * the frame time and deviation once, then runs the per-section parsers for each object (class,
 * licence plate, vehicle, face, body, images, shape). The parsers run in a fixed order and all
 * write into the same ObjectData, so later sections override the object type set by earlier ones.
 * The shape section then reads that final type to decide which bounding box it fills. Each
 * finished object goes first to the optional callback set through SetInvokeMetadata and is then
 * added to the returned list.
 */
using SmartSearch.Plugin.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;

namespace SmartSearch.Plugin.Server.Metadata
{
    /// <summary>
    /// An instance keeps one XmlDocument and one namespace manager for its whole life. Every
    /// ParseMetadata call reloads that same document, replacing the nodes of the previous call, and
    /// a single BoundBoxHelper is created for each parsed frame.
    /// </summary>
    public class MetadataParser
    {
        /// <summary>
        /// Signature of the per-object callback. It receives each object after all of its sections
        /// have been parsed, just before it is appended to the result list.
        /// </summary>
        public delegate void InvokeMetadata(ObjectData metadata);

        /// <summary>
        /// May stay null. The only call site uses the null-conditional invoke, so parsing works the
        /// same with or without a callback.
        /// </summary>
        private InvokeMetadata _invokeMetadata;
        /// <summary>
        /// Reloaded by each ParseMetadata call. Nodes selected in one call belong to the content
        /// loaded by that call.
        /// </summary>
        private readonly XmlDocument _xmlDocument;
        /// <summary>
        /// Created from the document's own name table so the prefixes registered in the constructor
        /// resolve in every XPath query below.
        /// </summary>
        private readonly XmlNamespaceManager _namespaceManager;

        public MetadataParser()
        {
            _xmlDocument = new XmlDocument();
            XmlNameTable nameTable = _xmlDocument.NameTable;
            _namespaceManager = new XmlNamespaceManager(nameTable);
            // The prefixes registered here must match the ones written in the XPath strings,
            // because a prefixed query cannot select an element whose namespace is not registered.
            // The queries in this class use tt, fc and bd. Unprefixed names in XPath 1.0 match
            // only elements in no namespace, and the Extension/Properties/Property lookup relies
            // on that.
            _namespaceManager.AddNamespace("tt", "http://www.onvif.org/ver10/schema");
            _namespaceManager.AddNamespace("wsnt", "http://docs.oasis-open.org/wsn/b-2");
            _namespaceManager.AddNamespace("tns1", "http://www.onvif.org/ver10/topics");
            _namespaceManager.AddNamespace("fc", "http://www.onvif.org/ver20/analytics/humanface");
            _namespaceManager.AddNamespace("bd", "http://www.onvif.org/ver20/analytics/humanbody");
        }

        /// <summary>
        /// Replaces any earlier callback, and passing null switches it off. The new callback
        /// applies to objects parsed by later ParseMetadata calls.
        /// </summary>
        public void SetInvokeMetadata(InvokeMetadata invokeMetadata)
        {
            _invokeMetadata = invokeMetadata;
        }

        /// <summary>
        /// Returns an empty list when the text is not well-formed XML or when the
        /// VideoAnalytics/Frame structure is missing. Otherwise it returns one entry per accepted
        /// object, in document order.
        /// </summary>
        public List<ObjectData> ParseMetadata(string data)
        {
            try
            {
                _xmlDocument.LoadXml(data);
            }
            catch (XmlException ex)
            {
                // 增加异常日志以及数据内容预览
                string head = data == null ? "null" : string.Join(" ", data.Take(32).Select(c => ((int)c).ToString("X2")));
                // Only XmlException is handled. The log line carries the message, the text length
                // and the first 32 characters as hexadecimal codes, so text starting "<tt" logs
                // its head as "3C 74 74 …".
                StaticLogger.Error(string.Format("ParseMetadata Exception: {0} len:{1} head:{2}", ex.Message, data?.Length ?? 0, head));
                return new List<ObjectData>();
            }
            // After a successful LoadXml the document has a root element, which the object parser
            // reads relative to.
            XmlElement documentElement = _xmlDocument.DocumentElement;
            // Eight is only a starting capacity; the list grows when a frame holds more objects.
            List<ObjectData> metadatas = new List<ObjectData>(8);
            ParseObjectMetadata(documentElement, _namespaceManager, ref metadatas);
            return metadatas;
        }

        /// <summary>
        /// Walks root → VideoAnalytics → Frame → Object and builds one ObjectData per object.
        /// Missing VideoAnalytics or Frame ends the walk with the list unchanged. Frame-level time
        /// and deviation are copied into every object before its own sections are parsed.
        /// </summary>
        private void ParseObjectMetadata(XmlElement root, XmlNamespaceManager namespaceManager, ref List<ObjectData> metadatas)
        {
            // Both steps are relative: VideoAnalytics must be a direct child of the root and Frame
            // a direct child of it. SelectSingleNode returns only the first Frame, so later Frame
            // elements in the same document are not read.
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
            // One helper serves the whole frame. It receives the Frame node here and each object's
            // Appearance later, and both calls come before any GetBoundingBox call for that
            // object.
            BoundBoxHelper boundBoxHelper = new BoundBoxHelper();
            boundBoxHelper.ExtractBoundingBoxScale(xmlNode, namespaceManager);
            DateTime utcTime = DateTime.MinValue;
            string dt = xmlNode.Attributes?.GetNamedItem("UtcTime")?.Value;
            // The UtcTime attribute is parsed with the invariant culture, and AssumeUniversal
            // makes a value without an offset count as UTC. A missing or unparseable value leaves
            // DateTime.MinValue on every object of the frame.
            if (dt != null && DateTimeOffset.TryParse(dt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var frameTime))
            {
                utcTime = frameTime.UtcDateTime;
            }
            // GetSimpleItemValue returns an empty string when no item matches, so TryParse fails
            // and deviation stays 0. Each object then falls back to its own Appearance Data
            // further down.
            uint.TryParse(GetSimpleItemValue(xmlNode, "DeviationTime", namespaceManager), out var deviation);
            // Only Object elements that are direct children of the Frame are read; objects nested
            // deeper are not visited.
            XmlNodeList xmlNodeList = xmlNode.SelectNodes("./tt:Object", namespaceManager);
            if (xmlNodeList == null)
            {
                return;
            }
            // An object with an empty or absent ObjectId, an empty or absent GUID, or no
            // Appearance child is dropped. It is neither passed to the callback nor added to the
            // list.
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
                        XmlNode appearance = item.SelectSingleNode("./tt:Appearance", namespaceManager);
                        if (appearance != null)
                        {
                            // Called again for each object's Appearance, so any state the helper
                            // takes from it is in place before the plate, vehicle and shape boxes
                            // are requested.
                            boundBoxHelper.ExtractBoundingBoxScale(appearance, namespaceManager);
                            // The Class type sets objType first, and every later section may
                            // overwrite it. For example, an object with both VehicleInfo and
                            // HumanFace ends up with ObjType_Human, because the face section runs
                            // after the vehicle section.
                            metadata.likelihood = GetLikelihood(appearance, namespaceManager, ref metadata);
                            // A zero frame deviation, whether the value was missing, unparseable
                            // or literally 0, is replaced by the DeviationTime in this object's
                            // Appearance Data, if that one is valid.
                            if (metadata.analyticsTime == 0)
                            {
                                metadata.analyticsTime = GetDeviationTime(appearance, namespaceManager);
                            }
                            XmlNode plateInfo = appearance.SelectSingleNode("./tt:LicensePlateInfo", namespaceManager);
                            if (plateInfo != null)
                            {
                                ParseLicensePlateInfo(plateInfo, namespaceManager, boundBoxHelper, ref metadata);
                            }
                            XmlNode vehicleInfo = appearance.SelectSingleNode("./tt:VehicleInfo", namespaceManager);
                            if (vehicleInfo != null)
                            {
                                ParseVehicleInfo(vehicleInfo, appearance, item, namespaceManager, boundBoxHelper, ref metadata);
                            }
                            XmlNode humanFace = appearance.SelectSingleNode("./tt:HumanFace", namespaceManager);
                            if (humanFace != null)
                            {
                                ParseHumanFace(humanFace, namespaceManager, ref metadata);
                            }
                            XmlNode humanBody = appearance.SelectSingleNode("./tt:HumanBody", namespaceManager);
                            if (humanBody != null)
                            {
                                ParseHumanBody(humanBody, namespaceManager, ref metadata);
                            }
                            // Appearance-level images. The URL stays null and the image stays an
                            // empty string when their elements are absent or hold an invalid
                            // value.
                            var (objectImageUrl, objectImage) = GetImageReferenceUrl(appearance, namespaceManager);
                            metadata.imageUrl = objectImageUrl;
                            metadata.image = objectImage;
                            // Shape is parsed last because it reads the final objType to pick a
                            // box. For vehicles its box overwrites the vehicleBox already taken
                            // from VehicleInfo.
                            XmlNode shape = appearance.SelectSingleNode("./tt:Shape", namespaceManager);
                            if (shape != null)
                            {
                                ParseShapeInfo(shape, namespaceManager, boundBoxHelper, ref metadata);
                            }
                            // The callback runs synchronously before Add, so while it runs the
                            // returned list does not yet contain this object.
                            _invokeMetadata?.Invoke(metadata);
                            metadatas.Add(metadata);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans the direct SimpleItem children of the given node and returns the Value of the
        /// first item whose Name contains the requested text as an ordinal substring. For example,
        /// asking for "DeviationTime" also matches an item named "MaxDeviationTime" that appears
        /// earlier. A matching item without a Value is skipped and the scan goes on, and an empty
        /// string means nothing matched.
        /// </summary>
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
                    if (!string.IsNullOrEmpty(text) && text.IndexOf(name, StringComparison.Ordinal) >= 0)
                    {
                        // Special rule for the name "Is": a Name that contains "Is" without
                        // starting with it, such as "ThisIs", yields "true" whatever its Value. A
                        // Name such as "IsSet" falls through and returns its Value.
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

        /// <summary>
        /// Unlike GetSimpleItemValue, this looks under the Data child of the node and requires the
        /// Name to equal "DeviationTime" exactly. It returns 0 when Data, the item or a valid
        /// number is missing.
        /// </summary>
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
                        // A value such as "abc" passes IsValid but fails TryParse, which leaves
                        // result at 0, so 0 is returned.
                        uint.TryParse(text, out var result);
                        return result;
                    }
                    // Only the first DeviationTime item counts. If its value is invalid, the
                    // search stops and returns 0 instead of trying later items.
                    break;
                }
            }
            return 0u;
        }

        /// <summary>
        /// Reads Class/ClassCandidate/Type, or Class/Type when there is no ClassCandidate, and uses
        /// only the first candidate. The Type text sets metadata.objType as a side effect. The
        /// return value is the Type's Likelihood attribute scaled to a fraction, and 0 when the
        /// Class, Type or attribute is missing.
        /// </summary>
        private double GetLikelihood(XmlNode child, XmlNamespaceManager namespaceManager, ref ObjectData metadata)
        {
            double result = 0.0;
            XmlNode classNode = child.SelectSingleNode("./tt:Class", namespaceManager);
            if (classNode == null)
            {
                return result;
            }
            XmlNode candidate = classNode.SelectSingleNode("./tt:ClassCandidate", namespaceManager);
            if (candidate == null)
            {
                candidate = classNode;
            }
            XmlNode typeNode = candidate.SelectSingleNode("./tt:Type", namespaceManager);
            if (typeNode == null)
            {
                return result;
            }
            string text = typeNode.InnerText;
            if (IsValid(text))
            {
                // TryGetValue writes the default of the value type on a miss, so an unknown type
                // text still overwrites objType with that default.
                ObjectData.DicObjType.TryGetValue(text, out var value);
                metadata.objType = value;
            }
            string likelihoodText = typeNode.Attributes?.GetNamedItem("Likelihood")?.Value;
            if (likelihoodText == null)
            {
                return result;
            }
            // Values of 1 or more are taken as percentages: "85" becomes 0.85, while "0.6" stays
            // 0.6. TryParse uses the current culture's number format, and a failed parse returns
            // 0.
            if (double.TryParse(likelihoodText, out result) && result >= 1.0)
            {
                result /= 100.0;
            }
            return result;
        }

        /// <summary>
        /// Marks the object as a vehicle and fills plate number, type, country code, colour, box
        /// and images. Each text field is written only when IsValid accepts it, so otherwise
        /// earlier values remain.
        /// </summary>
        private void ParseLicensePlateInfo(XmlNode plateInfo, XmlNamespaceManager namespaceManager, BoundBoxHelper boxHelper, ref ObjectData metadata)
        {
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
            XmlNode plateTypeNode = plateInfo.SelectSingleNode("./tt:PlateType", namespaceManager);
            string plateType;
            if (plateTypeNode != null)
            {
                plateType = plateTypeNode.InnerText;
                if (IsValid(plateType))
                {
                    // Ordinal, case-sensitive substring checks in the order Black, White, Visitor.
                    // A text containing both "Black" and "White" becomes Black, and text matching
                    // none of the three leaves plateType unchanged.
                    if (plateType.IndexOf("Black", StringComparison.Ordinal) >= 0)
                    {
                        metadata.vehicle.plateType = PlateType.Black;
                    }
                    else if (plateType.IndexOf("White", StringComparison.Ordinal) >= 0)
                    {
                        metadata.vehicle.plateType = PlateType.White;
                    }
                    else if (plateType.IndexOf("Visitor", StringComparison.Ordinal) >= 0)
                    {
                        metadata.vehicle.plateType = PlateType.Visitor;
                    }
                }
            }
            XmlNode countryCodeNode = plateInfo.SelectSingleNode("./tt:CountryCode", namespaceManager);
            string countryCode;
            if (countryCodeNode != null)
            {
                countryCode = countryCodeNode.InnerText;
                if (IsValid(countryCode))
                {
                    metadata.vehicle.countryCode = countryCode;
                }
            }
            XmlNode color = plateInfo.SelectSingleNode("./tt:Color", namespaceManager);
            if (color != null)
            {
                // Selects an attribute literally named "__anyAttribute" on the Color element. When
                // that attribute exists, its value alone decides the colour, even if invalid, and
                // the ColorCluster below is not consulted.
                XmlNode anyAttribute = color.SelectSingleNode("./@__anyAttribute", namespaceManager);
                if (anyAttribute != null)
                {
                    string value = anyAttribute.Value;
                    if (IsValid(value))
                    {
                        metadata.vehicle.plateColor = value;
                    }
                }
                else
                {
                    // Fallback used only when the attribute is absent: the ColorName of the first
                    // ColorCluster/Color.
                    XmlNode clusterColor = color.SelectSingleNode("./tt:ColorCluster/tt:Color", namespaceManager);
                    if (clusterColor != null)
                    {
                        XmlAttributeCollection attributes = clusterColor.Attributes;
                        if (attributes != null)
                        {
                            string colorName = attributes.GetNamedItem("ColorName")?.Value;
                            if (IsValid(colorName))
                            {
                                metadata.vehicle.plateColor = colorName;
                            }
                        }
                    }
                }
            }
            // The plate box always comes from the helper, even when the plate has no box element
            // of its own, and is assigned unconditionally.
            Rect boundingBox = boxHelper.GetBoundingBox(plateInfo, namespaceManager);
            metadata.vehicle.plateBox = boundingBox;
            var (imageUrl, image) = GetImageReferenceUrl(plateInfo, namespaceManager);
            metadata.vehicle.plateImageUrl = imageUrl;
            metadata.vehicle.plateImage = image;
        }

        /// <summary>
        /// Marks the object as a vehicle and reads type, brand, colour and box from VehicleInfo. It
        /// also reads direction, speed, ADR plate and detection region from the Appearance Data
        /// items, and ADR values from the Object's Extension. The Object node is passed separately
        /// because Extension sits on the Object rather than on the Appearance.
        /// </summary>
        private void ParseVehicleInfo(XmlNode vehicleInfo, XmlNode appearance, XmlNode obj, XmlNamespaceManager namespaceManager, BoundBoxHelper boxHelper, ref ObjectData metadata)
        {
            metadata.objType = ObjType.ObjType_Vehicle;
            string type = vehicleInfo.SelectSingleNode("./tt:Type", namespaceManager)?.InnerText;
            if (type != null && IsValid(type))
            {
                // GetVehicleType maps an unrecognised type text to VehicleType.None, which then
                // replaces any earlier vehicleType.
                metadata.vehicle.vehicleType = GetVehicleType(type);
            }
            XmlNode xmlNode = vehicleInfo.SelectSingleNode("./tt:Brand", namespaceManager);
            string text;
            if (xmlNode != null)
            {
                text = xmlNode.InnerText;
                if (IsValid(text))
                {
                    // "infinity" in any letter case is stored as "INFINITI". Every other brand
                    // text is kept exactly as received.
                    if (string.Compare(text, "infinity", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        text = "INFINITI";
                    }
                    metadata.vehicle.brand = text;
                }
            }
            XmlNode color = vehicleInfo.SelectSingleNode("./tt:Color", namespaceManager);
            if (color != null)
            {
                XmlNode anyAttribute = color.SelectSingleNode("./@__anyAttribute", namespaceManager);
                if (anyAttribute != null)
                {
                    string value = anyAttribute.Value;
                    if (IsValid(value))
                    {
                        metadata.vehicle.vehicleColor = value;
                    }
                }
                else
                {
                    XmlNode clusterColor = color.SelectSingleNode("./tt:ColorCluster/tt:Color", namespaceManager);
                    if (clusterColor != null)
                    {
                        XmlAttributeCollection attributes = clusterColor.Attributes;
                        if (attributes != null)
                        {
                            string colorName = attributes.GetNamedItem("ColorName")?.Value;
                            if (IsValid(colorName))
                            {
                                metadata.vehicle.vehicleColor = colorName;
                            }
                            string likelihood = attributes.GetNamedItem("Likelihood")?.Value;
                            if (likelihood != null)
                            {
                                // Stored as received, without the percentage scaling GetLikelihood
                                // applies. A present but unparseable value writes 0 through the
                                // out parameter.
                                double.TryParse(likelihood, out metadata.vehicle.vehicleColorLikelihood);
                            }
                        }
                    }
                }
            }
            Rect boundingBox = boxHelper.GetBoundingBox(vehicleInfo, namespaceManager);
            metadata.vehicle.vehicleBox = boundingBox;
            // Each Data SimpleItem is matched on its exact Name. Items with other names, or
            // without attributes, are skipped.
            XmlNode data = appearance.SelectSingleNode("./tt:Data", namespaceManager);
            if (data != null)
            {
                foreach (XmlNode item in data.SelectNodes("./tt:SimpleItem", namespaceManager))
                {
                    XmlAttributeCollection itemAttributes = item.Attributes;
                    if (itemAttributes == null)
                    {
                        continue;
                    }
                    string itemName = itemAttributes.GetNamedItem("Name")?.Value;
                    if (itemName == "VehicleDirection")
                    {
                        string direction = itemAttributes.GetNamedItem("Value")?.Value;
                        if (IsValid(direction))
                        {
                            // Only the exact texts "Approach" and "Away" change the direction; any
                            // other text leaves it as it was.
                            if (direction == "Approach")
                            {
                                metadata.vehicle.direction = VehicleDirection.Approach;
                            }
                            else if (direction == "Away")
                            {
                                metadata.vehicle.direction = VehicleDirection.Away;
                            }
                        }
                    }
                    else if (itemName == "VehicleSpeed")
                    {
                        string speed = itemAttributes.GetNamedItem("Value")?.Value;
                        if (IsValid(speed))
                        {
                            metadata.vehicle.speed = speed;
                        }
                    }
                    else if (itemName == "AdrPlate")
                    {
                        string adrPlate = itemAttributes.GetNamedItem("Value")?.Value;
                        if (IsValid(adrPlate))
                        {
                            metadata.vehicle.plateAdr = adrPlate;
                        }
                    }
                    else if (itemName == "DetectionRegion")
                    {
                        string region = itemAttributes.GetNamedItem("Value")?.Value;
                        // "-1" in the region is treated as no region and leaves the field
                        // unchanged.
                        if (IsValid(region) && !(region == "-1"))
                        {
                            metadata.vehicle.region = region;
                        }
                    }

                }
            }
            // Extension, Properties and Property here are matched as no-namespace elements because
            // their XPath steps have no prefix. An AdrPlate property read here overwrites an
            // AdrPlate taken from the Data items above, since this block runs later.
            XmlNode extension = obj.SelectSingleNode("./tt:Extension", namespaceManager);
            if (extension != null)
            {
                XmlNode properties = extension.SelectSingleNode("./Properties", namespaceManager);
                if (properties != null)
                {
                    foreach (XmlNode property in properties.SelectNodes("./Property", namespaceManager))
                    {
                        // Property names are read from a lowercase "name" attribute, and the value
                        // is the element's full inner text.
                        string propertyName = property.Attributes?.GetNamedItem("name")?.Value;
                        if (propertyName == "AdrPlate")
                        {
                            string propertyValue = property.InnerText;
                            if (IsValid(propertyValue))
                            {
                                metadata.vehicle.plateAdr = propertyValue;
                            }
                        }
                        else if (propertyName == "AdrPlateImageRef")
                        {
                            string propertyValue = property.InnerText;
                            if (IsValid(propertyValue))
                            {
                                metadata.vehicle.adrImageUrl = propertyValue;
                            }
                        }
                        else if (propertyName == "AdrPlateImage")
                        {
                            string propertyValue = property.InnerText;
                            if (IsValid(propertyValue))
                            {
                                metadata.vehicle.adrImage = propertyValue;
                            }
                        }
                    }
                }
            }
            // Vehicle images come from VehicleInfo itself and are assigned even when absent, which
            // gives a null URL and an empty image.
            var (imageUrl, image) = GetImageReferenceUrl(vehicleInfo, namespaceManager);
            metadata.vehicle.vehicleImageUrl = imageUrl;
            metadata.vehicle.vehicleImage = image;
        }

        /// <summary>
        /// Marks the object as human, reads age, gender and accessories, then the face images. It
        /// runs before ParseHumanBody, which keeps a hat value set here.
        /// </summary>
        private void ParseHumanFace(XmlNode child, XmlNamespaceManager namespaceManager, ref ObjectData metadata)
        {
            metadata.objType = ObjType.ObjType_Human;
            ParseFaceAttributes(child, namespaceManager, ref metadata);
            var (imageUrl, image) = GetImageReferenceUrl(child, namespaceManager);
            metadata.human.faceImageUrl = imageUrl;
            metadata.human.faceImage = image;
        }

        /// <summary>
        /// Marks the object as human before anything else, so the type changes even when the body
        /// has no Clothing. Reads top and bottom colours, a hat when the face section found none,
        /// and the body images.
        /// </summary>
        private void ParseHumanBody(XmlNode child, XmlNamespaceManager namespaceManager, ref ObjectData metadata)
        {
            metadata.objType = ObjType.ObjType_Human;
            XmlNode clothing = child.SelectSingleNode("./bd:Clothing", namespaceManager);
            // Without a bd:Clothing child the method returns here. The accessory and the body
            // images are then not read either.
            if (clothing == null)
            {
                return;
            }
            // Tops and Bottoms are looked up in the bd namespace, while their colour elements
            // below are looked up in tt.
            ParseBodyColor(clothing, namespaceManager, "./bd:Tops", ref metadata.human.topColorLikelihood, ref metadata.human.topColorName);
            ParseBodyColor(clothing, namespaceManager, "./bd:Bottoms", ref metadata.human.bottomColorLikelihood, ref metadata.human.bottomColorName);
            // The accessory may be in either the tt or the fc namespace, and tt is preferred when
            // both exist.
            XmlNode accessory = child.SelectSingleNode("./tt:Accessory", namespaceManager) ?? child.SelectSingleNode("./fc:Accessory", namespaceManager);
            if (accessory != null)
            {
                string parseWearFieldClosure(string xpath)
                {
                    string wearFieldValue = null;
                    XmlNode field = accessory.SelectSingleNode("./tt:" + xpath, namespaceManager) ?? accessory.SelectSingleNode("./fc:" + xpath, namespaceManager);
                    if (field != null)
                    {
                        XmlNode wear = field.SelectSingleNode("./tt:Wear", namespaceManager) ?? field.SelectSingleNode("./fc:Wear", namespaceManager);
                        if (wear != null)
                        {
                            string text = wear.InnerText;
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

                // The loop body runs once and always breaks. It sets hat only when the face
                // section left it null and this body reports a Present or Absent hat.
                while (true)
                {
                    if (metadata.human.hat != null)
                    {
                        break;
                    }
                    string hat = parseWearFieldClosure("Hat");
                    if (hat == null)
                    {
                        break;
                    }
                    metadata.human.hat = hat;
                    break;
                }
            }
            var (imageUrl, image) = GetImageReferenceUrl(child, namespaceManager);
            metadata.human.humanImageUrl = imageUrl;
            metadata.human.humanImage = image;
        }

        /// <summary>
        /// If no earlier section set a type, tries
        /// Shape/Extension/ShapeDescriptorExtension/ObjectType. Then it files the shape's bounding
        /// box as vehicleBox or humanBox according to the final type. For any other type the box is
        /// computed but not stored.
        /// </summary>
        private void ParseShapeInfo(XmlNode shape, XmlNamespaceManager namespaceManager, BoundBoxHelper boxHelper, ref ObjectData metadata)
        {
            if (metadata.objType == ObjType.ObjType_None)
            {
                XmlNode xmlNode = shape.SelectSingleNode("./tt:Extension", namespaceManager)?.SelectSingleNode("./tt:ShapeDescriptorExtension", namespaceManager)?.SelectSingleNode("./tt:ObjectType", namespaceManager);
                if (xmlNode != null)
                {
                    string text = xmlNode.InnerText;
                    if (IsValid(text))
                    {
                        // An unknown ObjectType text makes TryGetValue write the default value of
                        // the type into objType.
                        ObjectData.DicObjType.TryGetValue(text, out metadata.objType);
                    }
                }
            }
            Rect boundingBox = boxHelper.GetBoundingBox(shape, namespaceManager);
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
        /// Rejects null, the empty string and the single placeholder "-". Any other text, including
        /// " - " or whitespace, counts as valid.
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
        /// Reads the ImageRef and Image children of the node. The URL defaults to null and the
        /// image to an empty string, so callers receive different empty values for the two.
        /// </summary>
        private (string url, string image) GetImageReferenceUrl(XmlNode child, XmlNamespaceManager namespaceManager)
        {
            string resultUrl = null;
            string resultImage = string.Empty;
            if (child == null)
            {
                return (resultUrl, resultImage);
            }
            XmlNode xmlNode = child.SelectSingleNode("./tt:ImageRef", namespaceManager);
            if (xmlNode != null)
            {
                string url = xmlNode.InnerText;
                if (IsValid(url))
                {
                    resultUrl = url;
                }
            }
            XmlNode xmlNode2 = child.SelectSingleNode("./tt:Image", namespaceManager);
            if (xmlNode2 != null)
            {
                string image = xmlNode2.InnerText;
                if (IsValid(image))
                {
                    resultImage = image;
                }
            }
            return (resultUrl, resultImage);
        }

        /// <summary>
        /// Fills age group, gender and the five wear flags from either tt or fc elements,
        /// preferring tt when both are present.
        /// </summary>
        private void ParseFaceAttributes(XmlNode child, XmlNamespaceManager namespaceManager, ref ObjectData metadata)
        {
            XmlNode ageNode = child.SelectSingleNode("./tt:Age", namespaceManager) ?? child.SelectSingleNode("./fc:Age", namespaceManager);
            if (ageNode != null)
            {
                // Any Age element first sets "Other". The value is replaced only by a valid,
                // non-negative integer in a tt:Min child, even when the Age itself came from the
                // fc namespace.
                metadata.human.age = "Other";
                XmlNode min = ageNode.SelectSingleNode("./tt:Min", namespaceManager);
                if (min != null)
                {
                    string text = min.InnerText;
                    if (IsValid(text) && int.TryParse(text, out var result) && result >= 0)
                    {
                        // Buckets by the minimum age: 0–12 Child, 13–17 Teenager, 18–39 Adult,
                        // 40–59 Middle-aged, 60 and up Senior. For example, a Min of 15 gives
                        // Teenager.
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
            XmlNode genderNode = child.SelectSingleNode("./tt:Gender", namespaceManager) ?? child.SelectSingleNode("./fc:Gender", namespaceManager);
            if (genderNode != null)
            {
                string gender = genderNode.InnerText;
                if (IsValid(gender))
                {
                    metadata.human.gender = gender;
                }
            }
            XmlNode accessory = child.SelectSingleNode("./tt:Accessory", namespaceManager) ?? child.SelectSingleNode("./fc:Accessory", namespaceManager);
            if (accessory != null)
            {
                // Looks up the named field and its Wear child in tt or fc and lowercases the text.
                // It returns WearType.Present for "true", WearType.Absent for "false", and null
                // for any other text or a missing element.
                Func<string, string> parseWearField = delegate (string xpath)
                {
                    string wearFieldValue = null;
                    XmlNode field = accessory.SelectSingleNode("./tt:" + xpath, namespaceManager) ?? accessory.SelectSingleNode("./fc:" + xpath, namespaceManager);
                    if (field != null)
                    {
                        XmlNode wear = field.SelectSingleNode("./tt:Wear", namespaceManager) ?? field.SelectSingleNode("./fc:Wear", namespaceManager);
                        if (wear != null)
                        {
                            string text = wear.InnerText;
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
                };
                // All five fields are assigned whenever an Accessory exists, so a field missing
                // from it is reset to null.
                metadata.human.mask = parseWearField("Mask");
                metadata.human.hat = parseWearField("Hat");
                metadata.human.glasses = parseWearField("Opticals");
                metadata.human.helmet = parseWearField("Helmet");
                metadata.human.vest = parseWearField("Vest");
            }
        }

        /// <summary>
        /// Follows xpath/Color/ColorCluster/Color and uses only the first match at each step. It
        /// writes likelihood and name through the ref parameters straight into the caller's fields.
        /// A present but unparseable Likelihood writes 0, and the name changes only when IsValid
        /// accepts it.
        /// </summary>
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
                    double.TryParse(text, out likelihood);
                }
                string colorName = attributes.GetNamedItem("ColorName")?.Value;
                if (IsValid(colorName))
                {
                    name = colorName;
                }
            }
        }

        /// <summary>
        /// Case-insensitive through ToLower but otherwise exact, spaces and hyphens included. "Fire
        /// Engine" and "PICK-UP" are recognised, while "FireEngine" or "pickup" fall to
        /// VehicleType.None.
        /// </summary>
        private string GetVehicleType(string type)
        {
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
