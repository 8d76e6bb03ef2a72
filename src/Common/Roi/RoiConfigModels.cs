/*
 * Data-contract shapes for device getconfig responses. RoiResponse<TInfo> wraps a scene number and
 * an array whose element type picks the feature. Most element types carry a polygon as two
 * colon-separated strings of X and Y values, the line-crossing and counting types carry one
 * semicolon-separated string of interleaved XY values, and LPR uses its own response with a list
 * of named polygons. Every member is optional and is skipped on write when it holds its type
 * default, so a missing field reads back as 0 or null and a 0 or null value is never written out.
 */
using System.Runtime.Serialization;

namespace SmartSearch.Plugin.Common.Roi
{
    // ---------- getconfig 通用外壳 ----------
    // 所有 getconfig 响应都带这两个顶层字段；detectionInfoList 元素类型按功能而异。
    [DataContract]
    public class RoiResponse<TInfo>
    {
        /// <summary>
        /// Stays 0 when the response has no scene member, which cannot be told apart from an
        /// explicit 0.
        /// </summary>
        [DataMember(Name = "scene", IsRequired = false, EmitDefaultValue = false)]
        public int scene;

        /// <summary>
        /// Stays null when the member is missing, so it must be null-checked before iterating.
        /// </summary>
        [DataMember(Name = "detectionInfoList", IsRequired = false, EmitDefaultValue = false)]
        public TInfo[] detectionInfoList;
    }

    // ---------- 各功能的 detectionInfoList 元素 ----------
    // 坐标字段为冒号分隔字符串（如 "105:606:641:139:-1:-1:-1:-1"）。

    // 基类：单区域（enable + X/Y），被 Violence / Fall / Privacy 继承
    [DataContract]
    public class PolygonSingleInfo
    {
        /// <summary>
        /// 0 means both disabled and absent; any nonzero value is stored unchanged.
        /// </summary>
        [DataMember(Name = "enable", IsRequired = false, EmitDefaultValue = false)]
        public int enable;

        /// <summary>
        /// Entry i of polygonX pairs with entry i of polygonY, and parsing stops at the shorter of
        /// the two strings.
        /// </summary>
        [DataMember(Name = "polygonX", IsRequired = false, EmitDefaultValue = false)]
        public string polygonX;

        [DataMember(Name = "polygonY", IsRequired = false, EmitDefaultValue = false)]
        public string polygonY;
    }

    // 基类：多区域附目标（regionIndex + 整型目标 enum + X/Y），被 Intrusion / RegionEnEx / AttriExtract 继承
    // detectionObject：0=All, 1=People, 2=Vehicle；多区域附目标
    [DataContract]
    public class PolygonRegionInfo
    {
        /// <summary>
        /// A regionIndex of 0 is left out when this object is serialized, because EmitDefaultValue
        /// is false.
        /// </summary>
        [DataMember(Name = "regionIndex", IsRequired = false, EmitDefaultValue = false)]
        public int regionIndex;

        [DataMember(Name = "regionEnable", IsRequired = false, EmitDefaultValue = false)]
        public int regionEnable;

        /// <summary>
        /// 0 (All) is also what a missing member reads as, and it is not written back out.
        /// </summary>
        [DataMember(Name = "detectionObject", IsRequired = false, EmitDefaultValue = false)]
        public int detectionObject;

        [DataMember(Name = "polygonX", IsRequired = false, EmitDefaultValue = false)]
        public string polygonX;

        [DataMember(Name = "polygonY", IsRequired = false, EmitDefaultValue = false)]
        public string polygonY;
    }

    /// <summary>
    /// [DataContract] is repeated on every subclass because the attribute is not inherited. The
    /// empty subclasses give each feature its own type for RoiResponse&lt;TInfo&gt; while sharing
    /// the base members.
    /// </summary>
    [DataContract]
    public class IntrusionInfo : PolygonRegionInfo { }

    [DataContract]
    public class RegionEnExInfo : PolygonRegionInfo { }

    [DataContract]
    public class AttriExtractInfo : PolygonRegionInfo { }

    [DataContract]
    public class ViolenceInfo : PolygonSingleInfo { }

    [DataContract]
    public class FallInfo : PolygonSingleInfo { }

    [DataContract]
    public class PrivacyInfo : PolygonSingleInfo { }

    // 多区域（regionIndex + regionEnable + X/Y）
    [DataContract]
    public class RegionCountInfo
    {
        /// <summary>
        /// Same members as PolygonRegionInfo minus detectionObject, declared directly rather than
        /// inherited.
        /// </summary>
        [DataMember(Name = "regionIndex", IsRequired = false, EmitDefaultValue = false)]
        public int regionIndex;

        [DataMember(Name = "regionEnable", IsRequired = false, EmitDefaultValue = false)]
        public int regionEnable;

        [DataMember(Name = "polygonX", IsRequired = false, EmitDefaultValue = false)]
        public string polygonX;

        [DataMember(Name = "polygonY", IsRequired = false, EmitDefaultValue = false)]
        public string polygonY;
    }

    // advancedMotionDetectionObject：0=Human, 1=Vehicle, 2=All
    [DataContract]
    public class AdvMotionInfo
    {
        /// <summary>
        /// Region entry whose enable flag and object selector use feature-specific member names
        /// instead of enable and detectionObject.
        /// </summary>
        [DataMember(Name = "regionIndex", IsRequired = false, EmitDefaultValue = false)]
        public int regionIndex;

        [DataMember(Name = "advancedMotionEnable", IsRequired = false, EmitDefaultValue = false)]
        public int advancedMotionEnable;

        /// <summary>
        /// The numbering differs from detectionObject in PolygonRegionInfo: here All is 2, and a
        /// missing member reads as 0, which this numbering calls Human.
        /// </summary>
        [DataMember(Name = "advancedMotionDetectionObject", IsRequired = false, EmitDefaultValue = false)]
        public int advancedMotionDetectionObject;   // 0=Human 1=Vehicle 2=All

        [DataMember(Name = "polygonX", IsRequired = false, EmitDefaultValue = false)]
        public string polygonX;

        [DataMember(Name = "polygonY", IsRequired = false, EmitDefaultValue = false)]
        public string polygonY;
    }

    // loiteringDetectionObject：0=Human, 1=Vehicle, 2=All
    [DataContract]
    public class LoiterInfo
    {
        [DataMember(Name = "regionIndex", IsRequired = false, EmitDefaultValue = false)]
        public int regionIndex;

        /// <summary>
        /// Same layout as AdvMotionInfo, with loitering-prefixed names.
        /// </summary>
        [DataMember(Name = "loiteringEnable", IsRequired = false, EmitDefaultValue = false)]
        public int loiteringEnable;

        /// <summary>
        /// A missing member reads as 0, Human in this numbering.
        /// </summary>
        [DataMember(Name = "loiteringDetectionObject", IsRequired = false, EmitDefaultValue = false)]
        public int loiteringDetectionObject;   // 0=Human 1=Vehicle 2=All

        [DataMember(Name = "polygonX", IsRequired = false, EmitDefaultValue = false)]
        public string polygonX;

        [DataMember(Name = "polygonY", IsRequired = false, EmitDefaultValue = false)]
        public string polygonY;
    }

    // ObjLeft
    [DataContract]
    public class ObjLeftInfo
    {
        [DataMember(Name = "regionIndex", IsRequired = false, EmitDefaultValue = false)]
        public int regionIndex;

        /// <summary>
        /// Left-behind and removed-object detection each have their own flag within one region
        /// entry.
        /// </summary>
        [DataMember(Name = "leftEnable", IsRequired = false, EmitDefaultValue = false)]
        public int leftEnable;

        [DataMember(Name = "removeEnable", IsRequired = false, EmitDefaultValue = false)]
        public int removeEnable;

        [DataMember(Name = "detectionObject", IsRequired = false, EmitDefaultValue = false)]
        public int detectionObject;            // 0=All, 1=People, 2=Vehicle

        [DataMember(Name = "polygonX", IsRequired = false, EmitDefaultValue = false)]
        public string polygonX;

        [DataMember(Name = "polygonY", IsRequired = false, EmitDefaultValue = false)]
        public string polygonY;
    }

    // FaceConfig：无方向整型字段（faceEnable 即启用开关），单区域多边形，不绘箭头。
    [DataContract]
    public class FaceConfigInfo
    {
        /// <summary>
        /// No region index is mapped, so entries have no identity beyond their array position.
        /// </summary>
        [DataMember(Name = "faceEnable", IsRequired = false, EmitDefaultValue = false)]
        public int faceEnable;

        [DataMember(Name = "polygonX", IsRequired = false, EmitDefaultValue = false)]
        public string polygonX;

        [DataMember(Name = "polygonY", IsRequired = false, EmitDefaultValue = false)]
        public string polygonY;
    }

    // HelmetDetect：无方向整型字段（helmetEnable 即启用开关），单区域多边形，另带 helmetSensitivity，不绘箭头。
    [DataContract]
    public class HelmetSingleInfo
    {
        [DataMember(Name = "helmetEnable", IsRequired = false, EmitDefaultValue = false)]
        public int helmetEnable;
        /// <summary>
        /// A sensitivity of 0 is dropped on write and is also what a missing member reads as.
        /// </summary>
        [DataMember(Name = "helmetSensitivity", IsRequired = false, EmitDefaultValue = false)]
        public int helmetSensitivity;

        [DataMember(Name = "polygonX", IsRequired = false, EmitDefaultValue = false)]
        public string polygonX;

        [DataMember(Name = "polygonY", IsRequired = false, EmitDefaultValue = false)]
        public string polygonY;
    }

    // RealPpeDetection：无方向整型字段（enable 即启用开关），单区域多边形，另带 minDuration / repeatAlarmTime，不绘箭头。
    [DataContract]
    public class RealPpeSingleInfo
    {
        /// <summary>
        /// All six integer settings read as 0 when missing and are omitted when 0.
        /// </summary>
        [DataMember(Name = "enable", IsRequired = false, EmitDefaultValue = false)]
        public int enable;
        [DataMember(Name = "sensitivity", IsRequired = false, EmitDefaultValue = false)]
        public int sensitivity;
        [DataMember(Name = "triggerCondition", IsRequired = false, EmitDefaultValue = false)]
        public int triggerCondition;
        [DataMember(Name = "detectionType", IsRequired = false, EmitDefaultValue = false)]
        public int detectionType;
        [DataMember(Name = "minDuration", IsRequired = false, EmitDefaultValue = false)]
        public int minDuration;
        [DataMember(Name = "repeatAlarmTime", IsRequired = false, EmitDefaultValue = false)]
        public int repeatAlarmTime;

        [DataMember(Name = "polygonX", IsRequired = false, EmitDefaultValue = false)]
        public string polygonX;

        [DataMember(Name = "polygonY", IsRequired = false, EmitDefaultValue = false)]
        public string polygonY;
    }

    // ---------- LPR（车牌识别）专用 ----------
    [DataContract]
    public class LprPolygonInfo
    {
        /// <summary>
        /// Index of the polygon within normalPolygonList; 0 is omitted on write.
        /// </summary>
        [DataMember(Name = "polygonIndex", IsRequired = false, EmitDefaultValue = false)]
        public int polygonIndex;

        /// <summary>
        /// Null when absent.
        /// </summary>
        [DataMember(Name = "name", IsRequired = false, EmitDefaultValue = false)]
        public string name;

        [DataMember(Name = "polygonX", IsRequired = false, EmitDefaultValue = false)]
        public string polygonX;

        [DataMember(Name = "polygonY", IsRequired = false, EmitDefaultValue = false)]
        public string polygonY;
    }

    /// <summary>
    /// Not wrapped in RoiResponse: the LPR response has its own top level with a flag and a polygon
    /// list.
    /// </summary>
    [DataContract]
    public class LprGeneralResponse
    {
        /// <summary>
        /// 0 stands both for off and for a missing member.
        /// </summary>
        [DataMember(Name = "lprEnable", IsRequired = false, EmitDefaultValue = false)]
        public int lprEnable;

        /// <summary>
        /// Null when absent. Each element carries its own X and Y strings in the same colon format
        /// as the other polygon types.
        /// </summary>
        [DataMember(Name = "normalPolygonList", IsRequired = false, EmitDefaultValue = false)]
        public LprPolygonInfo[] normalPolygonList;
    }

    // ---------- LineCross + ObjCount ----------
    // 与多边形功能不同：直线坐标是分号分隔的 XY 交织串，而非冒号分隔的 X/Y 两串。
    [DataContract]
    public class LineCrossInfo
    {
        /// <summary>
        /// Line entries have an index and an enable flag like region entries, but their coordinates
        /// come in one string.
        /// </summary>
        [DataMember(Name = "lineIndex", IsRequired = false, EmitDefaultValue = false)]
        public int lineIndex;

        [DataMember(Name = "lineCrossingEnable", IsRequired = false, EmitDefaultValue = false)]
        public int lineCrossingEnable;

        [DataMember(Name = "lineCrossingDetectionObject", IsRequired = false, EmitDefaultValue = false)]
        public int lineCrossingDetectionObject;

        /// <summary>
        /// Uses the semicolon format that GeometryParsers.ParseLine reads, normalized against
        /// 320×240 rather than 1024×1024.
        /// </summary>
        [DataMember(Name = "crossedLine", IsRequired = false, EmitDefaultValue = false)]
        public string crossedLine;   // 交织 XY：x0;y0;x1;y1;...

        /// <summary>
        /// Direction code. RoiDraw's arrow drawing handles only 0, 1 and 2, and a missing member
        /// reads as 0.
        /// </summary>
        [DataMember(Name = "direction", IsRequired = false, EmitDefaultValue = false)]
        public int direction;
    }

    [DataContract]
    public class ObjCountInfo
    {
        /// <summary>
        /// Member names differ from LineCrossInfo (index, enable, countLine), although the layout
        /// is the same.
        /// </summary>
        [DataMember(Name = "index", IsRequired = false, EmitDefaultValue = false)]
        public int index;

        [DataMember(Name = "enable", IsRequired = false, EmitDefaultValue = false)]
        public int enable;

        [DataMember(Name = "detectionObject", IsRequired = false, EmitDefaultValue = false)]
        public int detectionObject;

        /// <summary>
        /// Same format as crossedLine.
        /// </summary>
        [DataMember(Name = "countLine", IsRequired = false, EmitDefaultValue = false)]
        public string countLine;     // 交织 XY：x0;y0;x1;y1;...

        /// <summary>
        /// Same direction codes, also read as 0 when missing.
        /// </summary>
        [DataMember(Name = "direction", IsRequired = false, EmitDefaultValue = false)]
        public int direction;
    }
}
