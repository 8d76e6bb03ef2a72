/*
 * Each test starts a role host with cameras and their answering camera stands, sends named
 * requests with serialized bodies through _host.Request, and reads the typed reply or the requests
 * the stands recorded. Only camera 0 is ever given the right password, so camera 1 serves as the
 * camera without valid credentials. Status changes the role makes in the background are polled
 * with WaitFor rather than read once. Wav builds the clips uploaded here and is also used by the
 * WAV header test in CommonTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Request;
using Xunit;

namespace SmartSearch.Tests
{
    /// <summary>
    /// The jobs that talk to the cameras, through the role started on the stand-in engine and
    /// the camera stand-ins.
    /// </summary>
    public class CameraJobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own host and Dispose
        /// tears it down afterwards.
        /// </summary>
        private readonly RoleHost _host = new RoleHost();

        public void Dispose() => _host.Dispose();

        /// <summary>
        /// Cameras and Stands share indexes: changing Stands[0] is expected to change the status
        /// read for Cam(0).
        /// </summary>
        private Guid Cam(int i) => _host.Cameras[i].Guid;

        private static void WaitFor(Func<bool> done)
        {
            // Polls every 100 ms for up to 20 seconds; the final assert evaluates the condition
            // once more, so a timeout fails the test.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!done() && DateTime.UtcNow < until) Thread.Sleep(100);
            Assert.True(done());
        }

        private CamStatus Status(int i) => _host.Request<GetCamStatus>("get.cam.status").list.Single(c => c.guid == Cam(i));

        private void Auth(int i, string password)
        {
            // cams is a string of camera GUIDs, joined by ';' where there are several; the user
            // name is always RoleHost.User and only the password varies.
            _host.Request("set.cam.auth", new SetCamAuth { cams = Cam(i).ToString(), username = RoleHost.User, password = password }.Serialize());
        }

        private List<ActionTestResult> Test(ActionDataInfo item)
        {
            // A reply without results becomes an empty list, so callers' Single calls fail on
            // content rather than on null.
            return _host.Request<TestActionResponse>("test.action.data", new TestActionData { item = item }.Serialize()).results
                ?? new List<ActionTestResult>();
        }

        /// <summary>
        /// expected is checked against the camera's reply: in HttpActionRunsOnEachCamera 'succeed'
        /// passes and another word gives ExpectedMismatch. The stand's request is found there under
        /// the url's action parameter, set.strobeled.flash.
        /// </summary>
        private static ActionDataInfo Http(string expected) => new ActionDataInfo
        {
            guid = Guid.NewGuid(),
            name = "Flash",
            actionType = ActionType.HttpPost,
            url = "/cgi-bin/operator/operator.cgi?action=set.strobeled.flash&format=json",
            body = "{\"flashTime\": 7}",
            expected = expected,
        };

        /// <summary>
        /// A mono 16-bit WAV with a tone, as a client uploads one.
        /// </summary>
        internal static byte[] Wav(int rate, int ms)
        {
            // Example: Wav(16000, 400) gives 6400 samples, so 12800 data bytes after the 44-byte
            // header.
            int samples = rate * ms / 1000;
            var ms2 = new MemoryStream();
            var w = new BinaryWriter(ms2);
            // The RIFF size counts what follows its own field: 4 bytes of WAVE, 24 of the fmt
            // chunk and 8 of the data chunk header, hence 36 plus the data.
            w.Write("RIFF".ToCharArray()); w.Write(36 + samples * 2); w.Write("WAVE".ToCharArray());
            // fmt chunk: size 16, PCM format 1, one channel, the sample rate, byte rate rate * 2
            // and block align 2 for one 16-bit channel, then 16 bits per sample.
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(samples * 2);
            // A sine stepped 0.3 radians per sample with amplitude 8000, well inside the 16-bit
            // range, so the clip is not silent.
            for (int i = 0; i < samples; i++) w.Write((short)(Math.Sin(i * 0.3) * 8000));
            return ms2.ToArray();
        }

        [Fact]
        public void CredentialsAreCheckedAgainstTheCamera()
        {
            Auth(0, RoleHost.Password);
            Auth(1, "wrong");
            // Credentials are checked in the background after set.cam.auth, so both outcomes are
            // awaited.
            WaitFor(() => Status(0).status == StatusValue.Registered && Status(1).status == StatusValue.AuthFailed);
            Assert.Equal("CCTV", Status(0).msType);

            // refresh.cam.status checks again: the camera's password was changed meanwhile.
            _host.Stands[0].Password = "changed";
            _host.Request("refresh.cam.status");
            WaitFor(() => Status(0).status == StatusValue.AuthFailed);

            // No request follows: the role has to notice the offline camera by itself within
            // WaitFor's 20 seconds.
            _host.Cameras[1].IsOnline = false;
            WaitFor(() => Status(1).status == StatusValue.Offline);
        }

        [Fact]
        public void UnifiedAuthAnswersPerCamera()
        {
            Auth(0, RoleHost.Password);
            var unknown = Guid.NewGuid();
            // One request covers camera 0 with credentials, camera 1 without, and a GUID the role
            // does not know; the reply holds a result for each.
            var results = _host.Request<ExecUnifiedAuthResponse>("exec.unified_auth",
                new ExecUnifiedAuth { cams = Cam(0) + ";" + Cam(1) + ";" + unknown, enable = 1 }.Serialize()).results;

            Assert.Equal(StatusValue.ExecSuccess, results.Single(r => r.guid == Cam(0)).status);
            Assert.Equal(StatusValue.NoAuth, results.Single(r => r.guid == Cam(1)).status);
            Assert.Equal(StatusValue.CameraNotFound, results.Single(r => r.guid == unknown).status);
            // enable = 1 reaches the camera as unifiedAuthEnable 1 in a set.network.more request.
            Assert.Contains(_host.Stands[0].Requests, r => r.Action == "set.network.more" && r.Body.Contains("\"unifiedAuthEnable\":1"));
        }

        [Fact]
        public void HttpActionRunsOnEachCamera()
        {
            Auth(0, RoleHost.Password);
            var item = Http("succeed");
            item.cams = Cam(0) + ";" + Cam(1);

            var results = Test(item);

            Assert.Equal(StatusValue.ExecSuccess, results.Single(r => r.guid == Cam(0)).status);
            Assert.Equal(StatusValue.NoAuth, results.Single(r => r.guid == Cam(1)).status);
            // The body reaches the camera unchanged.
            Assert.Contains(_host.Stands[0].Requests, r => r.Action == "set.strobeled.flash" && r.Body == item.body);

            item.expected = "no-such-word";
            // Only expected changes, and the same call now fails the reply check for camera 0.
            Assert.Equal(StatusValue.ExpectedMismatch, Test(item).Single(r => r.guid == Cam(0)).status);
        }

        [Fact]
        public void StoredActionRunsThroughExecAction()
        {
            Auth(0, RoleHost.Password);
            // The action is looked up by name in the role's own list, so the test relies on a
            // stored action called Warning Light On.
            var action = _host.Request<GetActionList>("get.action.list").list.First(a => a.name == "Warning Light On");

            var r = _host.Request<ExecResult>("exec.action", new ExecActionData { actionId = action.guid, cameraId = Cam(0) }.Serialize());

            // For exec.action the status comes back in ExecResult.message.
            Assert.Equal(StatusValue.ExecSuccess, r.message);
            Assert.Contains(_host.Stands[0].Requests, q => q.Action == "set.strobeled.flash" && q.Body == action.body);
            // An action id the role does not know gives ActionEmpty.
            Assert.Equal(StatusValue.ActionEmpty, _host.Request<ExecResult>("exec.action", new ExecActionData { actionId = Guid.NewGuid(), cameraId = Cam(0) }.Serialize()).message);
        }

        [Fact]
        public void AudioActionsAreQueuedToTheTransmitter()
        {
            var clip = new AudioFileInfo { guid = Guid.NewGuid(), name = "tone", data = Wav(16000, 400) };
            _host.Request("upload.audio.file", new UploadAudioFile { list = new List<AudioFileInfo> { clip } }.Serialize());
            // For an AudioFile action url carries the uploaded clip's GUID. No credentials are set
            // in this test, yet both audio actions succeed.
            var file = new ActionDataInfo { guid = Guid.NewGuid(), actionType = ActionType.AudioFile, url = clip.guid.ToString(), cams = Cam(0).ToString() };

            // ExecSuccess comes in the reply, while GetAudioBytes only grows later, hence the
            // wait.
            Assert.Equal(StatusValue.ExecSuccess, Test(file).Single().status);
            WaitFor(() => _host.Engine.GetAudioBytes(Cam(0)) > 0);

            var speech = new ActionDataInfo { guid = Guid.NewGuid(), actionType = ActionType.AudioSpeech, body = "Please leave the area", cams = Cam(1).ToString() };
            Assert.Equal(StatusValue.ExecSuccess, Test(speech).Single().status);
            WaitFor(() => _host.Engine.GetAudioBytes(Cam(1)) > 0);

            // Once camera 1 has no audio output, the same speech action is refused in the reply
            // with AudioOutNotSupported.
            _host.Cameras[1].HasAudioOut = false;
            Assert.Equal(StatusValue.AudioOutNotSupported, Test(speech).Single().status);
        }

        [Fact]
        public void FirmwareIsCheckedAndUpgraded()
        {
            Auth(0, RoleHost.Password);
            // The version check is requested only after camera 0 is registered.
            WaitFor(() => Status(0).status == StatusValue.Registered);
            // Fetches the upgrade list anew on each call, so WaitFor sees fresh rows.
            CamUpgrade Row() => _host.Request<GetCamUpgrade>("get.upgrade.status").list.Single(c => c.guid == Cam(0));

            _host.Request("refresh.upgrade.status", new CheckCamVersion { cams = Cam(0).ToString() }.Serialize());
            WaitFor(() => Row().onlineCheckStatus == StatusValue.Available);
            Assert.Equal("1.1.0", Row().newVersion);

            Assert.True(_host.Request<ExecResult>("start.upgrade", new UpgradeCam { cams = Cam(0).ToString() }.Serialize()).IsOk);
            // Waits for either end state so a failed upgrade shows up as a failing assert, not as
            // a timeout.
            WaitFor(() => Row().progress == ProgressValue.Success || Row().progress == ProgressValue.Fail);
            Assert.Equal(ProgressValue.Success, Row().progress);
        }
    }
}
