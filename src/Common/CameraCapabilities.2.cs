using System.Collections.Generic;

namespace SmartSearch.Plugin.Common
{
    public enum RoiGeometryKind
    {
        None,
        Polygon,
        Line
    }
    public sealed class CameraFeature
    {
        public string Name;
        public string RoiName;
        public string Url;
        /// <summary>
        /// Example: { "ppe", "ppeTmp" } passes when either key is 1.
        /// </summary>
        public string[] RequiredOpts;            // aiOptions keys, at least one must be 1 (null/empty = none)
        public string[] RequiredSups;            // sup flag names that must all be present (null/empty = none)
        /// <summary>
        /// Used to keep two mutually exclusive catalog entries from both showing, e.g. Object Left
        /// versus Object Left/Removed.
        /// </summary>
        public string[] ForbiddenSups;           // sup flags that must be absent
        public string CgiAction;
        public RoiGeometryKind Geometry;
    }
    public sealed class CameraFeatureGroup
    {
        public string Name;
        public CameraFeature[] Items;
    }

    public sealed class CameraCaps
    {
        public Dictionary<string, int> AiOptions;    // parsed from get.ai.application.options aiOptions
        public HashSet<string> Sups;                 // supported sup flag names
        public string MsType;                        // parsed from get.system.information, null = unknown
        public string DeviceClass;                   // deviceClass from get.global.supportInfo, null = unknown
        /// <summary>
        /// Status is null when no request reported a failure; AuthFailed wins when both failures
        /// occur.
        /// </summary>
        public string Status;                        // null | StatusValue.AuthFailed | StatusValue.Unreachable
        /// <summary>
        /// Gives non-null, empty collections, so IsEnabled rejects every feature needing options or
        /// sup flags.
        /// </summary>
        public static CameraCaps Empty()
        {
            return new CameraCaps { AiOptions = new Dictionary<string, int>(System.StringComparer.Ordinal), Sups = new HashSet<string>(System.StringComparer.Ordinal) };
        }
    }
}
