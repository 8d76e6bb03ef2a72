/*
 * Converts text to and from Base64 through UTF-8 and parses Base64 into raw bytes. Each method
 * logs a failure and returns a fallback value instead of throwing. The two text methods return an
 * empty string both for empty input and for a failure, so callers cannot tell those cases apart.
 */
using System;
using System.Linq;
using System.Text;

namespace SmartSearch.Plugin.Common
{
    public class Base64
    {
        public static string EncodeBody(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return string.Empty;

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(bytes);
            }
            catch (Exception ex)
            {
                StaticLogger.Error("EncodeBody Error: " + ex.Message);
                return string.Empty;
            }
        }

        public static string DecodeBody(string encodedText)
        {
            if (string.IsNullOrEmpty(encodedText)) return string.Empty;

            try
            {
                byte[] bytes = Convert.FromBase64String(encodedText);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception ex)
            {
                StaticLogger.Error("DecodeBody Error: " + ex.Message);
                return string.Empty;
            }
        }

        public static byte[] FromBase64String(string data)
        {
            if (string.IsNullOrEmpty(data) || data == "-") return null;
            try
            {
                // Whitespace is stripped first, so wrapped input such as "QUJD\nREVG" is read as
                // "QUJDREVG". A lone "-" counts as no data and returns null, the same as an empty
                // string.
                string clean = new string(data.Where(c => !char.IsWhiteSpace(c)).ToArray());
                return Convert.FromBase64String(clean);
            }
            catch (Exception ex)
            {
                StaticLogger.Error("ParseBase64 Error: " + ex.Message);
                return null;
            }
        }
    }
}
