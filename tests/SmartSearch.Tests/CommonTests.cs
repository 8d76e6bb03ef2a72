using System;
using System.Collections.Generic;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Audio;
using SmartSearch.Plugin.Common.Request;
using Xunit;

namespace SmartSearch.Tests
{
    /// <summary>
    /// The shared rules both sides rest on: configuration change flags, the wire format, WAV headers.
    /// </summary>
    public class CommonTests
    {
        [Fact]
        public void ConfigurationLoadFlagsWhatChanged()
        {
            var cfg = new RoleConfiguration();
            var changed = new List<string>();
            cfg.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            Assert.Equal(RoleConfigurationChange.TsCamAuth, cfg.Load(new RoleConfiguration { TsCamAuth = 5 }.Serialize()));
            // Every other field reports under TsConfig, including the voice.
            Assert.Equal(RoleConfigurationChange.TsConfig, cfg.Load(new RoleConfiguration { TsCamAuth = 5, VoiceName = "v" }.Serialize()));
            Assert.Equal(RoleConfigurationChange.None, cfg.Load(cfg.Serialize()));
            Assert.Equal(new[] { nameof(RoleConfiguration.TsCamAuth), nameof(RoleConfiguration.VoiceName) }, changed);
        }

        [Fact]
        public void WavHeaderGivesFormatAndDuration()
        {
            Pcm.ParseWavHeader(CameraJobTests.Wav(16000, 250), out int rate, out int channels, out int bits, out int duration);
            Assert.Equal((16000, 1, 16, 250), (rate, channels, bits, duration));

            Pcm.ParseWavHeader(new byte[10], out rate, out channels, out bits, out duration);
            Assert.Equal((0, 0, 0, 0), (rate, channels, bits, duration));
        }
    }
}
