/*
 * Turns the JSON body of a camera CGI read request into a list of RoiRegion objects, choosing the
 * parser by the action name. Each branch deserializes the body into a type for that action and
 * reads index, enable flag, detection object and geometry through picker delegates, so one generic
 * routine covers every type of the same shape. There are three shapes: a list of polygon regions
 * under detectionInfoList, a single top-level polygon, and a list of crossing lines with a
 * direction. Unknown actions, empty bodies and bodies that fail to deserialize yield an empty list
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SmartSearch.Plugin.Common.Roi
{
    /// <summary>
    /// CGI 回包 → RoiRegion 列表解析。
    /// </summary>
    internal static class RoiResponseAdapters
    {
        /// <summary>
        /// Field accessors that let the generic parsers read the same logical value from info types
        /// whose field names differ, such as regionEnable versus advancedMotionEnable.
        /// </summary>
        private delegate bool BoolPicker<T>(T info);
        private delegate int IntPicker<T>(T info);
        private delegate string StringPicker<T>(T info);

        /// <summary>
        /// The action string must match one of the cases exactly, including case, or an empty list
        /// is returned.
        /// </summary>
        public static List<RoiRegion> Parse(string body, string cgiAction)
        {
            switch (cgiAction)
            {
                case "get.vca.intrusion":
                    return ParsePolygonFamily<IntrusionInfo>(body,
                        i => i.regionIndex,
                        i => i.regionEnable != 0,
                        i => i.detectionObject,
                        i => i.polygonX,
                        i => i.polygonY);

                // Entrance and exit replies share the RegionEnExInfo type and are parsed the same
                // way.
                case "get.vca.regionentrance":
                    return ParsePolygonFamily<RegionEnExInfo>(body,
                        i => i.regionIndex,
                        i => i.regionEnable != 0,
                        i => i.detectionObject,
                        i => i.polygonX,
                        i => i.polygonY);

                case "get.vca.regionexit":
                    return ParsePolygonFamily<RegionEnExInfo>(body,
                        i => i.regionIndex,
                        i => i.regionEnable != 0,
                        i => i.detectionObject,
                        i => i.polygonX,
                        i => i.polygonY);

                case "get.vca.advancedmotion":
                    return ParsePolygonFamily<AdvMotionInfo>(body,
                        i => i.regionIndex,
                        i => i.advancedMotionEnable != 0,
                        i => i.advancedMotionDetectionObject,
                        i => i.polygonX,
                        i => i.polygonY);

                case "get.vca.loitering":
                    return ParsePolygonFamily<LoiterInfo>(body,
                        i => i.regionIndex,
                        i => i.loiteringEnable != 0,
                        i => i.loiteringDetectionObject,
                        i => i.polygonX,
                        i => i.polygonY);

                // A left/remove region counts as enabled when either of its two detections is
                // switched on.
                case "get.vca.leftremove":
                    return ParsePolygonFamily<ObjLeftInfo>(body,
                        i => i.regionIndex,
                        i => i.leftEnable != 0 || i.removeEnable != 0,
                        i => i.detectionObject,
                        i => i.polygonX,
                        i => i.polygonY);

                // People-count entries carry no detection object field here, so every region is
                // given detection object 1.
                case "get.regional.people":
                    return ParsePolygonFamily<RegionCountInfo>(body,
                        i => i.regionIndex,
                        i => i.regionEnable != 0,
                        i => 1,
                        i => i.polygonX,
                        i => i.polygonY);

                case "get.obj.attribute":
                    return ParsePolygonFamily<AttriExtractInfo>(body,
                        i => i.regionIndex,
                        i => i.regionEnable != 0,
                        i => i.detectionObject,
                        i => i.polygonX,
                        i => i.polygonY);

                // Face, violence, fall and privacy replies hold one polygon at the top level
                // instead of a list.
                case "get.face.configuration":
                    return ParsePolygonSingle<FaceConfigInfo>(body,
                        i => i.faceEnable != 0,
                        i => i.polygonX,
                        i => i.polygonY);

                case "get.event.violence":
                    return ParsePolygonSingle<ViolenceInfo>(body,
                        i => i.enable != 0,
                        i => i.polygonX,
                        i => i.polygonY);

                case "get.event.fall":
                    return ParsePolygonSingle<FallInfo>(body,
                        i => i.enable != 0,
                        i => i.polygonX,
                        i => i.polygonY);

                case "get.privacy.protection":
                    return ParsePolygonSingle<PrivacyInfo>(body,
                        i => i.enable != 0,
                        i => i.polygonX,
                        i => i.polygonY);

                case "get.helmet.detection":
                    return ParseHelmetSingle(body);

                case "get.ppe.detection":
                    return ParsePpeSingle(body);

                case "get.lpr.settings":
                    return ParseLprGeneral(body);

                case "get.vca.alllinecrossing":
                    return ParseLineFamily<LineCrossInfo>(body,
                        i => i.lineIndex,
                        i => i.lineCrossingEnable != 0,
                        i => i.lineCrossingDetectionObject,
                        i => i.direction,
                        i => i.crossedLine);

                case "get.object.count":
                    return ParseLineFamily<ObjCountInfo>(body,
                        i => i.index,
                        i => i.enable != 0,
                        i => i.detectionObject,
                        i => i.direction,
                        i => i.countLine);

                default:
                    return new List<RoiRegion>();
            }
        }

        /// <summary>
        /// Reads one polygon from a top-level object and reports it as region 1 with detection
        /// object 1. An empty polygonX yields an empty list even when the enable flag is set. The
        /// class constraint is required because Deserialize accepts only reference types.
        /// </summary>
        private static List<RoiRegion> ParsePolygonSingle<TInfo>(
            string body,
            BoolPicker<TInfo> en,
            StringPicker<TInfo> px,
            StringPicker<TInfo> py)
            where TInfo : class
        {
            var info = Deserialize<TInfo>(body);
            if (info == null) return new List<RoiRegion>();
            var polyX = px(info);
            if (string.IsNullOrEmpty(polyX)) return new List<RoiRegion>();
            return new List<RoiRegion>
            {
                new RoiRegion
                {
                    Index = 1,
                    Enabled = en(info),
                    DetectionObject = 1,
                    Points = GeometryParsers.ParsePolygon(polyX, py(info))
                }
            };
        }

        /// <summary>
        /// Maps each entry of detectionInfoList to a region in server order; entries are not
        /// filtered, so disabled regions come back with Enabled false. An empty result comes only
        /// from an empty body, a failed deserialization or a missing list.
        /// </summary>
        private static List<RoiRegion> ParsePolygonFamily<TInfo>(
            string body,
            IntPicker<TInfo> idx,
            BoolPicker<TInfo> en,
            IntPicker<TInfo> obj,
            StringPicker<TInfo> px,
            StringPicker<TInfo> py)
        {
            var resp = Deserialize<RoiResponse<TInfo>>(body);
            if (resp?.detectionInfoList == null) return new List<RoiRegion>();
            return resp.detectionInfoList.Select(i => new RoiRegion
            {
                Index = idx(i) + 1,               // 服务端 0 起 → 编辑器 1 起
                Enabled = en(i),
                DetectionObject = obj(i),
                Points = GeometryParsers.ParsePolygon(px(i), py(i))
            }).ToList();
        }

        /// <summary>
        /// Line form of ParsePolygonFamily: each entry holds one line string plus a direction, and
        /// the region keeps the raw direction value next to the points.
        /// </summary>
        private static List<RoiRegion> ParseLineFamily<TInfo>(
            string body,
            IntPicker<TInfo> idx,
            BoolPicker<TInfo> en,
            IntPicker<TInfo> obj,
            IntPicker<TInfo> dir,
            StringPicker<TInfo> line)
        {
            var resp = Deserialize<RoiResponse<TInfo>>(body);
            if (resp?.detectionInfoList == null) return new List<RoiRegion>();
            return resp.detectionInfoList.Select(i =>
            {
                // Example: with direction 0, a line parsed as A then B becomes B then A; any other
                // value, such as 1 or 2, keeps the parsed order.
                var direction = dir(i);
                var pts = GeometryParsers.ParseLine(line(i));
                if (direction == 0) pts.Reverse();  // 编辑器恒 A→B，dir=0 表示反向
                return new RoiRegion
                {
                    Index = idx(i) + 1,
                    Enabled = en(i),
                    DetectionObject = obj(i),
                    Direction = direction,
                    Points = pts
                };
            }).ToList();
        }

        /// <summary>
        /// Helmet settings are one top-level polygon, handled by the same rules as
        /// ParsePolygonSingle but with their own field names; PPE replies without the other layout
        /// also come here.
        /// </summary>
        private static List<RoiRegion> ParseHelmetSingle(string body)
        {
            var info = Deserialize<HelmetSingleInfo>(body);
            if (info == null || string.IsNullOrEmpty(info.polygonX)) return new List<RoiRegion>();
            return new List<RoiRegion>
            {
                new RoiRegion
                {
                    Index = 1,
                    Enabled = info.helmetEnable != 0,
                    DetectionObject = 1,
                    Points = GeometryParsers.ParsePolygon(info.polygonX, info.polygonY)
                }
            };
        }

        private static List<RoiRegion> ParsePpeSingle(string body)
        {
            if (string.IsNullOrEmpty(body)) return new List<RoiRegion>();
            // PPE replies come in two layouts, told apart by a plain substring test on the raw
            // text: a body containing the quoted key triggerCondition is read as
            // RealPpeSingleInfo, any other body as the helmet layout.
            if (body.Contains("\"triggerCondition\""))
            {
                var info = Deserialize<RealPpeSingleInfo>(body);
                if (info == null || string.IsNullOrEmpty(info.polygonX)) return new List<RoiRegion>();
                return new List<RoiRegion>
                {
                    new RoiRegion
                    {
                        Index = 1,
                        Enabled = info.enable != 0,
                        DetectionObject = info.detectionType > 0 ? info.detectionType : 1,
                        Points = GeometryParsers.ParsePolygon(info.polygonX, info.polygonY)
                    }
                };
            }
            return ParseHelmetSingle(body);
        }

        /// <summary>
        /// License-plate settings hold one global enable flag and a list of normal polygons, so
        /// every region gets the same Enabled value and detection object 1.
        /// </summary>
        private static List<RoiRegion> ParseLprGeneral(string body)
        {
            var info = Deserialize<LprGeneralResponse>(body);
            if (info?.normalPolygonList == null) return new List<RoiRegion>();
            var enabled = info.lprEnable != 0;
            return info.normalPolygonList.Select(i => new RoiRegion
            {
                Index = i.polygonIndex + 1,         // 服务端 0 起 → 编辑器 1 起
                Enabled = enabled,
                DetectionObject = 1,
                Points = GeometryParsers.ParsePolygon(i.polygonX, i.polygonY)
            }).ToList();
        }

        /// <summary>
        /// Decodes the body as UTF-8 and reads it with DataContractJsonSerializer into the
        /// requested type. Any exception, such as malformed JSON or a type mismatch, is swallowed
        /// and returned as null, which each parser turns into an empty list.
        /// </summary>
        private static T Deserialize<T>(string body) where T : class
        {
            if (string.IsNullOrEmpty(body)) return null;
            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(body)))
                {
                    var s = new DataContractJsonSerializer(typeof(T));
                    return (T)s.ReadObject(ms);
                }
            }
            catch { return null; }
        }
    }
}
