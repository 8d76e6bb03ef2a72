// Compile-time stand-in of the WinRT speech synthesis types the project calls: it lists no voices and cannot synthesise.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Media.SpeechSynthesis
{
    public enum VoiceGender
    {
        Male,
        Female
    }

    public sealed class VoiceInformation
    {
        public string DisplayName { get; }
        public string Description { get; }
        public VoiceGender Gender { get; }
    }

    public sealed class SpeechSynthesisStream : IInputStream
    {
        public void Dispose() { }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        public static IReadOnlyList<VoiceInformation> AllVoices { get; } = new VoiceInformation[0];

        public VoiceInformation Voice { get; set; }

        /// <summary>
        /// WinRT completes this with the spoken text as WAV audio; this stub throws at once
        /// instead.
        /// </summary>
        public Task<SpeechSynthesisStream> SynthesizeTextToStreamAsync(string text)
        {
            throw new PlatformNotSupportedException("Windows Runtime speech synthesis is not available.");
        }

        public void Dispose() { }
    }
}
