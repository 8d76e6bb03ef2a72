using System.Text.RegularExpressions;

namespace SmartSearch.Plugin.Common
{
    /// <summary>
    /// Model type of a camera, read from its get.system.information reply; null means unknown.
    /// </summary>
    public static class MsType
    {
        public const string LPR = "LPR";

        public static string Parse(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;
            Match m = Regex.Match(body, "\"msType\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
