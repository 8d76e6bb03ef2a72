/*
 * Turns text into audio bytes with a voice chosen by token. TtsSource.Parse splits the token; the
 * "onecore" source goes through Windows.Media.SpeechSynthesis, and any other source, including
 * tokens without a tag, goes through System.Speech. Each call builds and disposes its own
 * synthesizer, so no state is shared.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;
using SpeechSynthesizer = System.Speech.Synthesis.SpeechSynthesizer;

namespace SmartSearch.Plugin.Common.Audio
{
    internal static class TtsSynthesizer
    {
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(TtsSynthesizer));

        /// <summary>
        /// Synthesises <paramref name="text"/> as WAV bytes using the voice identified by <paramref name="voiceToken"/> (ie. sapi: or onecore:).
        /// SAPI voices come from System.Speech.Synthesis, OneCore voices from Windows.Media.SpeechSynthesis. Returns null on failure.
        /// </summary>
        /// <param name="text">text</param>
        /// <param name="voiceToken">voice token</param>
        public static async Task<byte[]> SynthesizeAsync(string text, string voiceToken)
        {
            // Blank text yields null without creating a synthesizer.
            if (string.IsNullOrWhiteSpace(text)) return null;

            var (source, voiceName) = TtsSource.Parse(voiceToken);

            try
            {
                // Only the exact source "onecore" takes the OneCore path.
                return source == TtsSource.OneCore
                    ? await SynthesizeOneCoreAsync(text, voiceName)
                    : SynthesizeSapi(text, voiceName);
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"TTS synth failed voice:'{voiceToken}': {ex.Message}");
                // Errors from either engine are logged and reported as null, so callers must check
                // for null.
                return null;
            }
        }

        private static byte[] SynthesizeSapi(string text, string voiceName)
        {
            // Speech is written into the memory stream, whose bytes are returned.
            using (var synth = new SpeechSynthesizer())
            using (var stream = new MemoryStream())
            {
                synth.SetOutputToWaveStream(stream);
                if (!string.IsNullOrWhiteSpace(voiceName))
                {
                    // A voice that cannot be selected falls back to the default SAPI voice
                    try { synth.SelectVoice(voiceName); }
                    catch (Exception ex) { _logger.TraceError(ex, $"SAPI SelectVoice '{voiceName}' failed: {ex.Message}"); }
                }
                synth.Speak(text);
                // Detaches the output from the stream before its bytes are copied.
                synth.SetOutputToNull();
                return stream.ToArray();
            }
        }

        private static async Task<byte[]> SynthesizeOneCoreAsync(string text, string displayName)
        {
            using (var synth = new Windows.Media.SpeechSynthesis.SpeechSynthesizer())
            {
                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    // Searches the installed voices for one whose display name matches; without a
                    // match the synthesizer keeps its default voice.
                    using (var voices = Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices.GetEnumerator())
                    {
                        while (voices.MoveNext())
                        {
                            var candidate = voices.Current;
                            // The match is exact and case-sensitive.
                            if (!string.Equals(candidate.DisplayName, displayName, StringComparison.Ordinal)) continue;
                            synth.Voice = candidate;
                            break;
                        }
                    }
                }
                // The synthesized stream is copied fully into memory before returning.
                using (var stream = await synth.SynthesizeTextToStreamAsync(text))
                using (var reader = stream.AsStreamForRead())
                using (var ms = new MemoryStream())
                {
                    await reader.CopyToAsync(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
