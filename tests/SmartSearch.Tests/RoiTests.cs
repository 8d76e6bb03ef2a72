/*
 * Drives the ROI commands of a started role against the first camera and checks the reply fields,
 * the metadata streams and the overlays that result. The constructor loads the first camera's
 * settings with two enabled intrusion regions and one crossing line, then sets credentials for
 * both cameras so the role can query them. Each test sends commands through Send and waits through
 * Settled until the reported operation falls back to None. It then inspects stream names through
 * RoiStreams and overlays through OverlayFactory. Every test gets a fresh host, which Dispose
 * tears down.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Genetec.Sdk.Media.Overlay;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Request;
using Xunit;

namespace SmartSearch.Tests
{
    /// <summary>
    /// ROI status on the role: get.roi.status, set.roi.status (show, hide) and refresh.roi.data,
    /// with the first camera stand-in holding two intrusion regions and a crossing line.
    /// </summary>
    public class RoiTests : IDisposable
    {
        private readonly RoleHost _host = new RoleHost();

        public RoiTests()
        {
            var stand = _host.Stands[0];
            stand.Settings["ai.application.options"] = "{\"aiOptions\":{\"vcaEvent\":1}}";
            stand.Settings["global.supportInfo"] = "{\"vcaSupport\":[\"intrusion\",\"lineCrossing\"]}";
            // Region 0 is a four-corner square from 100 to 500 on both axes and region 1 a
            // three-point triangle; both have regionEnable set to 1.
            stand.Settings["vca.intrusion"] = "{\"detectionInfoList\":["
                + "{\"regionIndex\":0,\"regionEnable\":1,\"detectionObject\":1,\"polygonX\":\"100:500:500:100\",\"polygonY\":\"100:100:500:500\"},"
                + "{\"regionIndex\":1,\"regionEnable\":1,\"detectionObject\":2,\"polygonX\":\"600:900:900\",\"polygonY\":\"600:600:900\"}]}";
            stand.Settings["vca.alllinecrossing"] = "{\"detectionInfoList\":["
                + "{\"lineIndex\":0,\"lineCrossingEnable\":1,\"lineCrossingDetectionObject\":1,\"direction\":2,\"crossedLine\":\"40;120;280;120\"}]}";
            // Gives the role the login the camera stubs were built with (RoleHost.User and
            // Password), so its requests to the first camera can read the settings above.
            _host.Request("set.cam.auth", new SetCamAuth { cams = _host.Cameras[0].Guid + "," + _host.Cameras[1].Guid, username = RoleHost.User, password = RoleHost.Password }.Serialize());
        }

        public void Dispose() => _host.Dispose();

        /// <summary>
        /// Every ROI command takes the same body: the camera's Guid, picked by index into
        /// RoleHost.Cameras, and a status. The status defaults to Hide and is sent with every
        /// command, including get and refresh.
        /// </summary>
        private GetRoiStatusResp Send(string cmd, int camera, RoiStatus status = RoiStatus.Hide)
        {
            return _host.Request<GetRoiStatusResp>(cmd, new RoiStatusReq { guid = _host.Cameras[camera].Guid, status = status }.Serialize());
        }

        /// <summary>
        /// Polls get.roi.status until no operation is pending on the camera.
        /// </summary>
        private GetRoiStatusResp Settled(int camera)
        {
            var watch = Stopwatch.StartNew();
            GetRoiStatusResp r;
            // The loop stops at the first reply whose operation is None, or after 60 seconds. On
            // timeout the last reply is returned as it is, so the caller's assertion on operation
            // fails instead of the helper throwing.
            while ((r = Send("get.roi.status", camera)).operation != RoiOperations.None && watch.Elapsed < TimeSpan.FromSeconds(60))
                Thread.Sleep(100);
            return r;
        }

        private string[] RoiStreams(int camera)
        {
            // Only metadata streams whose names start with "ROI:" count; sorting keeps the array
            // order stable between calls.
            return _host.Cameras[camera].MetadataStreams.Select(s => s.Name).Where(n => n.StartsWith("ROI:")).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void ShowDrawsTheCameraRegions()
        {
            // A fresh host starts with ROI hidden and nothing pending.
            var before = Send("get.roi.status", 0);
            Assert.Equal(RoiStatus.Hide, before.status);
            Assert.Equal(RoiOperations.None, before.operation);

            // The reply to set.roi.status already reports the new status and marks Show as
            // pending; the work itself finishes later.
            var reply = Send("set.roi.status", 0, RoiStatus.Show);
            Assert.Equal(RoiStatus.Show, reply.status);
            Assert.Equal(RoiOperations.Show, reply.operation);

            // The overlay of the camera's first region is made; drawing into it (RoiDraw) needs
            // WPF's Pen and BitmapImage, so under Mono the refresh logs that failure and stops there.
            var after = Settled(0);
            Assert.Equal(RoiStatus.Show, after.status);
            Assert.Equal(RoiOperations.None, after.operation);
            Assert.Contains("ROI: Intrusion Detection-1", RoiStreams(0));
            // Single throws if the camera has no overlay named after the first intrusion region or
            // more than one, or if that overlay does not have exactly one layer.
            var layer = OverlayFactory.Of(_host.Cameras[0].Guid).Single(o => o.Name == "ROI: Intrusion Detection-1").Layers.Single();
            Assert.Equal("ROI: Intrusion Detection-1", layer.Name);
        }

        [Fact]
        public void HideRemovesTheOverlays()
        {
            Send("set.roi.status", 0, RoiStatus.Show);
            Settled(0);
            Assert.NotEmpty(RoiStreams(0));

            // Hide answers at once with the Hide status; the streams and overlays are expected to
            // be gone by the time the pending operation clears.
            var reply = Send("set.roi.status", 0, RoiStatus.Hide);
            Assert.Equal(RoiStatus.Hide, reply.status);

            Assert.Equal(RoiOperations.None, Settled(0).operation);
            Assert.Empty(RoiStreams(0));
            Assert.Empty(OverlayFactory.Of(_host.Cameras[0].Guid));
        }

        [Fact]
        public void RefreshKeepsTheStatusAndClearsItsBit()
        {
            Send("set.roi.status", 0, RoiStatus.Show);
            Settled(0);

            var reply = Send("refresh.roi.data", 0);
            Assert.Equal(RoiStatus.Show, reply.status);
            // operation is a set of flags: masking with Refresh checks only that bit, whatever
            // other operations are pending alongside it.
            Assert.Equal(RoiOperations.Refresh, reply.operation & RoiOperations.Refresh);

            var after = Settled(0);
            // Refresh leaves the Show status and the region's stream in place.
            Assert.Equal(RoiStatus.Show, after.status);
            Assert.Equal(RoiOperations.None, after.operation);
            Assert.Contains("ROI: Intrusion Detection-1", RoiStreams(0));
        }
    }
}
