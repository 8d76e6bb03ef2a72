using System;

namespace SmartSearch.Plugin.Common.Audio
{
    internal static class TtsSource
    {
        public const string Sapi = "sapi";
        public const string OneCore = "onecore";

        /// <summary>
        /// Splits a voice token of the form "source:name" into its source tag and voice name.
        /// Tokens without a source tag are treated as SAPI voices.
        /// </summary>
        /// <param name="voiceToken">tts voice token</param>
        public static (string Source, string Name) Parse(string voiceToken)
        {
            // An empty token selects the SAPI default voice, shown by the null name.
            if (string.IsNullOrWhiteSpace(voiceToken)) return (Sapi, null);
            var idx = voiceToken.IndexOf(':');
            // With no colon, or a colon at position 0, the whole token is treated as a SAPI voice
            // name.
            if (idx <= 0) return (Sapi, voiceToken);
            return (voiceToken.Substring(0, idx), voiceToken.Substring(idx + 1));
        }
    }
}
