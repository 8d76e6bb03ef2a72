// Runtime stand-in of System.Speech's SpeechSynthesizer for Mono: voices and synthesis are handed on to the espeak-ng program.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace System.Speech.Synthesis
{
    public sealed class SpeechSynthesizer : IDisposable
    {
        private Stream _output;
        private VoiceInfo _voice;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            // `espeak-ng --voices` prints a header line, then per voice:
            // Pty Language Age/Gender VoiceName File [Other Languages]
            var voices = new List<InstalledVoice>();
            var lines = RunEspeak("--voices").Split('\n');
            foreach (var line in lines.Skip(1))
            {
                var cols = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (cols.Length < 5) continue;
                var ageGender = cols[2].Split('/');
                var gender = ageGender.Length > 1 && ageGender[1] == "M" ? VoiceGender.Male
                           : ageGender.Length > 1 && ageGender[1] == "F" ? VoiceGender.Female
                           : VoiceGender.NotSet;
                var name = cols[3];
                // Every voice gets VoiceAge.NotSet here, while System.Speech reports the age an
                // installed voice declares.
                voices.Add(new InstalledVoice(new VoiceInfo(name, name.Replace('_', ' ') + " - " + cols[1], gender, VoiceAge.NotSet, cols[4])));
            }
            return voices.AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            var voice = GetInstalledVoices().FirstOrDefault(v => v.Enabled && v.VoiceInfo.Name == name);
            if (voice is null)
                throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", nameof(name));
            _voice = voice.VoiceInfo;
        }

        public void SetOutputToWaveStream(Stream audioDestination)
        {
            _output = audioDestination ?? throw new ArgumentNullException(nameof(audioDestination));
        }

        /// <summary>
        /// Unlike System.Speech, where this discards later speech, clearing the stream here makes
        /// the next Speak play aloud on the default audio device.
        /// </summary>
        public void SetOutputToNull()
        {
            _output?.Flush();
            _output = null;
        }

        public void Speak(string textToSpeak)
        {
            if (textToSpeak is null) throw new ArgumentNullException(nameof(textToSpeak));
            var textFile = Path.GetTempFileName();
            var wavFile = Path.GetTempFileName();
            try
            {
                // The text goes through a UTF-8 file (-b 1) so no quoting of it is needed.
                File.WriteAllText(textFile, textToSpeak, new UTF8Encoding(false));
                var voice = _voice is null ? "" : $"-v \"{_voice.EspeakVoice}\" ";
                // Without an output stream the speech plays on the default audio device.
                var output = _output is null ? "" : $"-w \"{wavFile}\" ";
                RunEspeak($"{voice}{output}-b 1 -f \"{textFile}\"");
                if (_output is null) return;
                var wav = File.ReadAllBytes(wavFile);
                _output.Write(wav, 0, wav.Length);
            }
            finally
            {
                File.Delete(textFile);
                File.Delete(wavFile);
            }
        }

        /// <summary>
        /// System.Speech's Dispose makes later calls throw ObjectDisposedException, but here it
        /// only drops the output stream, so the synthesizer still works and speaks aloud.
        /// </summary>
        public void Dispose()
        {
            _output = null;
        }

        private static string RunEspeak(string arguments)
        {
            var psi = new ProcessStartInfo("espeak-ng", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(psi))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"espeak-ng {arguments} failed ({process.ExitCode}): {stderr.Result}");
                return stdout;
            }
        }
    }
}
