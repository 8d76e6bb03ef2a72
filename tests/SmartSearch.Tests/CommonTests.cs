using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SmartSearch.Plugin;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Audio;
using SmartSearch.Plugin.Common.Request;
using Stubs.Camera;
using Xunit;

namespace SmartSearch.Tests
{
    /// <summary>
    /// The shared rules both sides rest on: configuration change flags, the wire format, WAV headers,
    /// the camera calls, the chunked reading of async streams.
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

        [Fact]
        public async Task FileUploadBodyStartsWithTheBoundary()
        {
            var camera = new CameraStub(RoleHost.FreePort()) { Username = RoleHost.User, Password = RoleHost.Password };
            camera.Start();
            try
            {
                await Web.ExecWebCall(new WebCall { Address = camera.Address, Url = "/cgi-bin/admin/admin.cgi?action=upload", Username = RoleHost.User, Password = RoleHost.Password, Method = "POST", FileContent = new byte[] { 1, 2, 3 }, FileFieldName = "file", Timeout = 5000 });
                Assert.StartsWith("--", camera.Requests.Single().Body, StringComparison.Ordinal);
            }
            finally
            {
                camera.Stop();
            }
        }

        [Fact]
        public async Task UnansweredCallIsAbortedAtTheTimeout()
        {
            // Under Mono the request's own timeout can fire together with the call's and then
            // leaves the connection open, so the call gets three tries to show the abort.
            var aborted = false;
            for (int i = 0; i < 3 && !aborted; i++)
                aborted = await CallIsAbortedAtTheTimeout();
            Assert.True(aborted);
        }

        private static async Task<bool> CallIsAbortedAtTheTimeout()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var accepted = listener.AcceptTcpClientAsync();
                var address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                var result = await Web.ExecWebCall(new WebCall { Address = address, Url = "/", Timeout = 2000 });

                // The request was aborted: the connection is closed, so reading it comes to its end
                // instead of waiting out the read timeout. Mono may hand the socket over non-blocking.
                using var client = await accepted;
                client.Client.Blocking = true;
                var stream = client.GetStream();
                stream.ReadTimeout = 5000;
                try { while (stream.Read(new byte[1024], 0, 1024) > 0) { } }
                catch (IOException) { return false; }
                return result == StatusValue.Unreachable;
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task BufferKeepsEveryItemAcrossChunks()
        {
            async IAsyncEnumerable<int> Numbers()
            {
                for (int i = 1; i <= 7; i++)
                {
                    await Task.Yield();
                    yield return i;
                }
            }

            var chunks = new List<string>();
            await foreach (var chunk in Numbers().Buffer(3))
            {
                var items = new List<int>();
                await foreach (var item in chunk) items.Add(item);
                chunks.Add(string.Join(",", items));
            }
            Assert.Equal(new[] { "1,2,3", "4,5,6", "7" }, chunks);
        }
    }
}
