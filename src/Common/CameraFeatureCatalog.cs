/*
 * Declares the static feature tables that CameraCapabilities.EnabledFeatures filters against a
 * probed camera, grouped by display name. Each entry pairs a settings-page path and a CGI action
 * with the aiOptions keys and support flags that gate it, plus the shape of its region of
 * interest. EnabledFeatures yields entries in array order, so reordering them changes the order
 * callers see.
 */
using System.Text.RegularExpressions;

namespace SmartSearch.Plugin.Common
{
    /// <summary>
    /// Several entries share a CGI action or a Url and differ only in their flag gates. For
    /// example, both object entries use get.vca.leftremove and both face entries use
    /// get.face.configuration, so at most one entry of each pair passes for a given camera. People
    /// Counting has no Url, which leaves it null, and needs a peopleCounting flag that only a
    /// parsed support array can supply.
    /// </summary>
    public static class CameraFeatureCatalog
    {
        /// <summary>
        /// Every VCA entry needs vcaEvent=1 plus its own flag. When vcaSupport is missing, the
        /// defaults add all nine VCA flags, so such a camera gets every VCA entry except Object
        /// Left, which the default objectRemoved forbids. Face Capture needs both supportFace and
        /// isSupportFaceCapture, and Face Detection needs supportFace without the other. Entries
        /// from Attribute Extraction onward have no flag lists and are gated on options alone;
        /// Helmet and PPE are switched by FetchAsync rewriting hardHat to ppeTmp.
        /// </summary>
        public static readonly CameraFeatureGroup[] CCTV =
        {
            new CameraFeatureGroup { Name = "VCA Event", Items = new[]
            {
                new CameraFeature { Name = "Intrusion Detection",          Url = "/#/settings/event/vca/intrusion",                   RequiredOpts = new[] { "vcaEvent" }, RequiredSups = new[] { "intrusion" },           CgiAction = "get.vca.intrusion",       Geometry = RoiGeometryKind.Polygon },
                new CameraFeature { Name = "Region Entrance",              Url = "/#/settings/event/vca/region-entrance",             RequiredOpts = new[] { "vcaEvent" }, RequiredSups = new[] { "regionEntrance" },      CgiAction = "get.vca.regionentrance",  Geometry = RoiGeometryKind.Polygon },
                new CameraFeature { Name = "Region Exiting",               Url = "/#/settings/event/vca/region-exiting",              RequiredOpts = new[] { "vcaEvent" }, RequiredSups = new[] { "regionExiting" },       CgiAction = "get.vca.regionexit",      Geometry = RoiGeometryKind.Polygon },
                new CameraFeature { Name = "Advanced Motion Detection",    Url = "/#/settings/event/vca/advanced-motion",             RequiredOpts = new[] { "vcaEvent" }, RequiredSups = new[] { "advancedMotion" },      CgiAction = "get.vca.advancedmotion",  Geometry = RoiGeometryKind.Polygon },
                new CameraFeature { Name = "Line Crossing",                Url = "/#/settings/event/vca/line-cross",                  RequiredOpts = new[] { "vcaEvent" }, RequiredSups = new[] { "lineCrossing" },        CgiAction = "get.vca.alllinecrossing", Geometry = RoiGeometryKind.Line },
                new CameraFeature { Name = "Loitering",                    Url = "/#/settings/event/vca/loitering",                   RequiredOpts = new[] { "vcaEvent" }, RequiredSups = new[] { "loitering" },           CgiAction = "get.vca.loitering",       Geometry = RoiGeometryKind.Polygon },
                new CameraFeature { Name = "Object Left/Removed",          Url = "/#/settings/event/vca/object",                      RequiredOpts = new[] { "vcaEvent" }, RequiredSups = new[] { "objectLeft", "objectRemoved" }, CgiAction = "get.vca.leftremove", Geometry = RoiGeometryKind.Polygon },
                new CameraFeature { Name = "Object Left",                  Url = "/#/settings/event/vca/object",                      RequiredOpts = new[] { "vcaEvent" }, RequiredSups = new[] { "objectLeft" }, ForbiddenSups = new[] { "objectRemoved" }, CgiAction = "get.vca.leftremove", Geometry = RoiGeometryKind.Polygon },
            }},
            new CameraFeatureGroup { Name = "People Counting", Items = new[]
            {
                new CameraFeature { Name = "People Counting",              RequiredOpts = new[] { "objectCounting" }, RequiredSups = new[] { "peopleCounting" },       CgiAction = "get.object.count",        Geometry = RoiGeometryKind.Line },
            }},
            new CameraFeatureGroup { Name = "Object Counting", Items = new[]
            {
                new CameraFeature { Name = "Object Counting",              Url = "/#/settings/event/objectcount/people-general",      RequiredOpts = new[] { "objectCounting" }, RequiredSups = new[] { "objectCounting" }, CgiAction = "get.object.count",        Geometry = RoiGeometryKind.Line },
                new CameraFeature { Name = "Regional People Counting",      Url = "/#/settings/event/objectcount/region",              RequiredOpts = new[] { "objectCounting" }, RequiredSups = new[] { "regionalPeopleCounting" }, CgiAction = "get.regional.people", Geometry = RoiGeometryKind.Polygon },
            }},
            new CameraFeatureGroup { Name = "Face Capture", Items = new[]
            {
                new CameraFeature { Name = "Face Capture",                 Url = "/#/settings/event/face/face-general",               RequiredOpts = new[] { "faceDetection" }, RequiredSups = new[] { "supportFace", "isSupportFaceCapture" }, CgiAction = "get.face.configuration", Geometry = RoiGeometryKind.Polygon },
            }},
            new CameraFeatureGroup { Name = "Face Detection", Items = new[]
            {
                new CameraFeature { Name = "Face Detection",               Url = "/#/settings/event/face/face-general",               RequiredOpts = new[] { "faceDetection" }, RequiredSups = new[] { "supportFace" }, ForbiddenSups = new[] { "isSupportFaceCapture" }, CgiAction = "get.face.configuration", Geometry = RoiGeometryKind.Polygon },
            }},
            new CameraFeatureGroup { Name = "Attribute Extraction", Items = new[]
            {
                new CameraFeature { Name = "Attribute Extraction",         Url = "/#/settings/event/attributeExtraction/attribute-general", RequiredOpts = new[] { "objAttr" }, CgiAction = "get.obj.attribute", Geometry = RoiGeometryKind.Polygon },
            }},
            new CameraFeatureGroup { Name = "Violence Detection", Items = new[]
            {
                new CameraFeature { Name = "Violence Detection",           Url = "/#/settings/event/violenceDetection/violence",       RequiredOpts = new[] { "violence" }, CgiAction = "get.event.violence", Geometry = RoiGeometryKind.Polygon },
            }},
            new CameraFeatureGroup { Name = "Fall Detection", Items = new[]
            {
                new CameraFeature { Name = "Fall Detection",               Url = "/#/settings/event/fallDetection/fall",               RequiredOpts = new[] { "fall" }, CgiAction = "get.event.fall",    Geometry = RoiGeometryKind.Polygon },
            }},
            new CameraFeatureGroup { Name = "Helmet Detection", Items = new[]
            {
                new CameraFeature { Name = "Helmet Detection",             Url = "/#/settings/event/helmet/helmet-general",              RequiredOpts = new[] { "hardHat" }, CgiAction = "get.helmet.detection", Geometry = RoiGeometryKind.Polygon },
            }},
            new CameraFeatureGroup { Name = "PPE Detection", Items = new[]
            {
                new CameraFeature { Name = "PPE Detection",                Url = "/#/settings/event/helmet/helmet-general",              RequiredOpts = new[] { "ppe", "ppeTmp" }, CgiAction = "get.ppe.detection", Geometry = RoiGeometryKind.Polygon },
            }},
            new CameraFeatureGroup { Name = "Sound Classification", Items = new[]
            {
                new CameraFeature { Name = "Sound Classification",         Url = "/#/settings/event/soundClassificaiton/source-detection", RequiredOpts = new[] { "audioAed" }, CgiAction = "get.audio.aed", Geometry = RoiGeometryKind.None },
            }},
            new CameraFeatureGroup { Name = "Privacy Protection", Items = new[]
            {
                new CameraFeature { Name = "Privacy Protection",           Url = "/#/settings/event/privacyProtection/general",         RequiredOpts = new[] { "privacyPro" }, CgiAction = "get.privacy.protection", Geometry = RoiGeometryKind.Polygon },
            }}
        };
        /// <summary>
        /// The single LPR entry has null RequiredOpts and no flag lists, so IsEnabled passes it for
        /// any caps, even CameraCaps.Empty(). It is the only entry that sets RoiName.
        /// </summary>
        public static readonly CameraFeatureGroup[] LPR =
        {
            new CameraFeatureGroup { Name = "LPR", Items = new[]
            {
                new CameraFeature { Name = "General",                      RoiName = "LPR",                Url = "/#/settings/lpr/lpr-settings/lpr-general",        RequiredOpts = null, CgiAction = "get.lpr.settings", Geometry = RoiGeometryKind.Polygon },
            }},
        };
    }
}
