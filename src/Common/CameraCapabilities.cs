/*
 * Probes a camera for its analytics capabilities and decides which catalog features it can offer.
 * FetchAsync sends the options request, the support-info request and, optionally, the
 * system-information request in parallel. It turns the response bodies into a dictionary of
 * integer options and a set of support flags, using regular expressions rather than a JSON parser.
 * IsEnabled checks one feature's option, required and forbidden flag lists against that result,
 * and EnabledFeatures applies it across feature groups. CameraCaps carries the result, including a
 * Status that marks an authentication failure or an unreachable camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SmartSearch.Plugin.Common
{
    public static class CameraCapabilities
    {
        // Default VCA flags assumed when the camera reports no vcaSupport array.
        private static readonly string[] DefaultVcaFlags =
            { "intrusion", "regionEntrance", "regionExiting", "advancedMotion", "lineCrossing", "tamper", "loitering", "objectLeft", "objectRemoved" };
        private static readonly string[] DefaultObjCountFlags = { "objectCounting", "regionalPeopleCounting" };
        // Scalar sup flags, counted as supported when present with a non-zero numeric value.
        private static readonly string[] ScalarSupKeys =
            { "supportFace", "isSupportFaceCapture", "helmetSupport", "isSupportPPE", "isSupportFall", "isSupportViolence", "AudioAedSupport", "isSupportLowPower" };

        /// <summary>
        /// The requests run concurrently. When getMsType is false, a completed task holding null
        /// takes the system request's place, so WhenAll still has three tasks. An invalid body
        /// becomes empty options or flags rather than failing the call.
        /// </summary>
        public static async Task<CameraCaps> FetchAsync(string address, string username, string password, bool getMsType = false)
        {
            Task<string> aiOptionsTask = Web.SafeWebGetJson(address, username, password, "get.ai.application.options");
            Task<string> supTask = Web.SafeWebGetJson(address, username, password, "get.global.supportInfo");
            Task<string> sysTask = getMsType ? Web.SafeWebGetJson(address, username, password, "get.system.information") : Task.FromResult<string>(null);
            await Task.WhenAll(aiOptionsTask, supTask, sysTask);
            string aiOptionsBody = aiOptionsTask.Result;
            string supBody = supTask.Result;
            string sysBody = sysTask.Result;

            // auth_failed takes precedence over unreachable.
            string status = null;
            // The system body is checked only when it was requested. A failure on any one
            // requested call sets Status, even if the other bodies parsed.
            if (aiOptionsBody == StatusValue.AuthFailed || supBody == StatusValue.AuthFailed || (getMsType && sysBody == StatusValue.AuthFailed))
                status = StatusValue.AuthFailed;
            else if (aiOptionsBody == StatusValue.Unreachable || supBody == StatusValue.Unreachable || (getMsType && sysBody == StatusValue.Unreachable))
                status = StatusValue.Unreachable;

            Dictionary<string, int> aiOptions = Web.IsInvalidBody(aiOptionsBody) ? new Dictionary<string, int>(StringComparer.Ordinal) : ParseOption(aiOptionsBody);

            // When hardHat is on and get.ppe.detection answers, treat the camera as PPE-capable.
            int hardHat;
            // A further, sequential request is made only when hardHat is exactly 1. If it returns
            // a valid body, hardHat is cleared to 0 and ppeTmp is set to 1. The catalog's Helmet
            // Detection entry, gated on hardHat, then drops out, and PPE Detection, gated on ppe
            // or ppeTmp, is enabled instead.
            if (aiOptions.TryGetValue("hardHat", out hardHat) && hardHat == 1)
            {
                string ppeBody = await Web.SafeWebGetJson(address, username, password, "get.ppe.detection");
                if (!Web.IsInvalidBody(ppeBody))
                {
                    aiOptions["hardHat"] = 0;
                    aiOptions["ppeTmp"] = 1;
                }
            }

            HashSet<string> sups = Web.IsInvalidBody(supBody) ? new HashSet<string>(StringComparer.Ordinal) : ParseSupportInfo(supBody);
            string msType = (getMsType && !Web.IsInvalidBody(sysBody)) ? MsType.Parse(sysBody) : null;
            string deviceClass = null;
            if (getMsType && !Web.IsInvalidBody(supBody))
            {
                // The value is read from the raw support-info text: the first quoted "deviceClass"
                // string anywhere in the body wins. An empty quoted value stays an empty string
                // rather than null.
                Match dc = Regex.Match(supBody, "\"deviceClass\"\\s*:\\s*\"([^\"]*)\"");
                if (dc.Success) deviceClass = dc.Groups[1].Value;
            }
            return new CameraCaps { AiOptions = aiOptions, Sups = sups, MsType = msType, DeviceClass = deviceClass, Status = status };
        }
        public static Dictionary<string, int> ParseOption(string body)
        {
            var options = new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(body)) return options;
            // Only the first aiOptions object is read, and only when it contains no nested braces,
            // because the pattern stops at the first { or }. Quoted values, non-numeric values and
            // values outside the int range are skipped, and a repeated key keeps its last value.
            // Example: {"aiOptions":{"vcaEvent":1,"fall":0}} gives vcaEvent=1 and fall=0.
            Match block = Regex.Match(body, "\"aiOptions\"\\s*:\\s*\\{([^{}]*)\\}");
            if (!block.Success) return options;
            foreach (Match m in Regex.Matches(block.Groups[1].Value, "\"([^\"]+)\"\\s*:\\s*(-?\\d+)"))
            {
                int value;
                if (int.TryParse(m.Groups[2].Value, out value))
                    options[m.Groups[1].Value] = value;
            }
            return options;
        }

        // Default flags are used when a section is missing; an explicit empty array stays empty.
        public static HashSet<string> ParseSupportInfo(string body)
        {
            var sup = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(body)) return sup;
            bool vcaPresent = ExtractStringArray(body, "vcaSupport", sup);
            bool objCountPresent = ExtractStringArray(body, "objCountSupport", sup);
            foreach (string key in ScalarSupKeys)
            {
                // Each scalar key is matched at its first occurrence anywhere in the body.
                // "supportFace":2 adds supportFace, while "supportFace":0 or "supportFace":"1"
                // does not.
                Match m = Regex.Match(body, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?\\d+)");
                int value;
                if (m.Success && int.TryParse(m.Groups[1].Value, out value) && value != 0) sup.Add(key);
            }
            if (!vcaPresent) foreach (string f in DefaultVcaFlags) sup.Add(f);
            // Counting defaults are added only when both arrays are missing. A camera that lists
            // vcaSupport but has no objCountSupport therefore gets no counting flags, while a
            // camera that lists objCountSupport but has no vcaSupport gets only the VCA defaults.
            if (!objCountPresent && !vcaPresent) foreach (string f in DefaultObjCountFlags) sup.Add(f);
            return sup;
        }

        // Plain string entries only; object entries are never added.
        private static bool ExtractStringArray(string body, string key, HashSet<string> sink)
        {
            Match m = Regex.Match(body, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\[([^\\]]*)\\]");
            // Presence alone returns true, even for an empty list. That is what lets an explicit
            // [] suppress the default flags.
            if (!m.Success) return false;
            foreach (Match q in Regex.Matches(m.Groups[1].Value, "\"([^\"]+)\"")) sink.Add(q.Groups[1].Value);
            return true;
        }
        private static bool KeyExists(string body, string key) => Regex.IsMatch(body, "\"" + Regex.Escape(key) + "\"\\s*:");

        // A feature is enabled iff aiOptions gate + sup-flag presence checks all pass.
        public static bool IsEnabled(CameraFeature feat, CameraCaps caps)
        {
            // The options gate is any-of, and a value must be exactly 1. With RequiredOpts
            // {"ppe","ppeTmp"}, ppe=0 with ppeTmp=1 passes, but a value of 2 fails. Required flags
            // are all-of and forbidden flags are none-of. A null or empty list adds no check.
            if (feat.RequiredOpts != null && feat.RequiredOpts.Length > 0 &&
                !feat.RequiredOpts.Any(k => { int v; return caps.AiOptions.TryGetValue(k, out v) && v == 1; })) return false;
            if (feat.RequiredSups != null && feat.RequiredSups.Length > 0 && !feat.RequiredSups.All(s => caps.Sups.Contains(s))) return false;
            // Forbidden flags split one capability between entries. With both objectLeft and
            // objectRemoved, only Object Left/Removed passes; with objectLeft alone, only Object
            // Left passes.
            if (feat.ForbiddenSups != null && feat.ForbiddenSups.Length > 0 && feat.ForbiddenSups.Any(s => caps.Sups.Contains(s))) return false;
            return true;
        }
        /// <summary>
        /// Groups are flattened in array order, and the result is lazy, so caps is read only when
        /// the sequence is enumerated.
        /// </summary>
        public static IEnumerable<CameraFeature> EnabledFeatures(CameraFeatureGroup[] groups, CameraCaps caps) =>
            groups.SelectMany(g => g.Items).Where(f => IsEnabled(f, caps));
    }
    public sealed class CameraFeature
    {
        public string Name;
        public string RoiName;
        public string Url;
        public string[] RequiredOpts;            // aiOptions keys, at least one must be 1 (null/empty = none)
        public string[] RequiredSups;            // sup flag names that must all be present (null/empty = none)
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
        public string Status;                        // null | StatusValue.AuthFailed | StatusValue.Unreachable
        public static CameraCaps Empty()
        {
            // With these empty collections, IsEnabled passes only features that have no
            // RequiredOpts and no RequiredSups, such as the LPR General entry.
            return new CameraCaps { AiOptions = new Dictionary<string, int>(System.StringComparer.Ordinal), Sups = new HashSet<string>(System.StringComparer.Ordinal) };
        }
    }
}
