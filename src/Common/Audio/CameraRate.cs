/*
 * Works out the sample rate a camera uses for audio playback, and falls back to 8000 Hz whenever
 * an input is missing or a step fails. GetPlaybackSampleRateAsync fetches the audio settings and
 * the audio capability description at the same time. It reads a numeric sampleRate index from the
 * settings, looks that index up in the sampleRateaac block of the capabilities to get a text
 * label, and maps the label to Hz. Both responses are scanned with regular expressions and plain
 * string searches rather than parsed as JSON.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SmartSearch.Plugin.Common;

namespace SmartSearch.Plugin.Common.Audio
{
    /// <summary>Camera audio settings → sample rate; unknown keeps 8 kHz.</summary>
    public static class CameraRate
    {
        private const int FallbackHz = 8000;

        /// <summary>Camera audio playback rate (Hz); default 8000.</summary>
        public static async Task<int> GetPlaybackSampleRateAsync(string netAddr, string username, string password)
        {
            // No request is made unless the address and both credentials are present.
            if (string.IsNullOrEmpty(netAddr) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return FallbackHz;
            try
            {
                var audioTask = Web.SafeWebGetJson(netAddr, username, password, "get.audio", Web.ApiTimeout, false);
                var capTask = Web.SafeWebGetJson(netAddr, username, password, "get.cap.camera.audio", Web.ApiTimeout, false);
                // Both requests run concurrently. If either task faults, the await throws and the
                // catch returns the fallback.
                await Task.WhenAll(audioTask, capTask);
                var audioBody = audioTask.Result;
                if (Web.IsInvalidBody(audioBody)) return FallbackHz;
                var capBody = capTask.Result;
                if (Web.IsInvalidBody(capBody)) return FallbackHz;
                if (!TryMatchInt(audioBody, "sampleRate", out var sr)) return FallbackHz;
                // Example: "sampleRate": 2 with a capability block {"8KHz":0,"16KHz":1,"32KHz":2}
                // gives the label "32KHz" and so 32000 Hz. An index that is not listed gives null,
                // and null maps to 8000.
                return MapSampleRateLabelToHz(MatchEnumLabel(capBody, "sampleRateaac", sr));
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, $"GetPlaybackSampleRateAsync failed for {netAddr}: {ex.Message}");
                return FallbackHz;
            }
        }

        private static bool TryMatchInt(string body, string key, out int value)
        {
            value = 0;
            // The closing quote in the pattern stops "sampleRate" from matching "sampleRateaac".
            // Only the first occurrence anywhere in the body is read.
            var m = Regex.Match(body, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?\\d+)");
            return m.Success && int.TryParse(m.Groups[1].Value, out value);
        }

        private static string MatchEnumLabel(string body, string enumKey, int idx)
        {
            var anchor = body.IndexOf("\"" + enumKey + "\"", System.StringComparison.Ordinal);
            if (anchor < 0) return null;
            var open = body.IndexOf('{', anchor);
            if (open < 0) return null;
            var close = body.IndexOf('}', open);
            if (close < 0) return null;
            // The block ends at the first closing brace after the opening one, so only a flat list
            // of label-to-number pairs is read.
            var block = body.Substring(open + 1, close - open - 1);
            foreach (Match m in Regex.Matches(block,
                         "(?:\"([^\"]+)\"|([A-Za-z0-9_.]+))\\s*:\\s*(-?\\d+)"))
            {
                // Keys may be quoted or bare. The first entry whose number equals idx wins.
                if (!int.TryParse(m.Groups[3].Value, out var n) || n != idx) continue;
                return m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            }
            return null;
        }

        private static int MapSampleRateLabelToHz(string label)
        {
            if (string.IsNullOrEmpty(label)) return FallbackHz;
            switch (label)
            {
                case "8KHz": return 8000;
                case "16KHz": return 16000;
                case "32KHz": return 32000;
                case "44.1KHz": return 44100;
                case "48KHz": return 48000;
                default: return FallbackHz;
            }
        }
    }
}
