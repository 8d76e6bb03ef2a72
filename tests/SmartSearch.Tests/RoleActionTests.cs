/*
 * Raises custom actions on the role through the engine, as event-to-action rules and manual runs
 * do. It then checks which camera stubs receive HTTP requests and what the role writes to the
 * console. Helpers look up actions by name from get.action.list, build a payload of camera ids and
 * an applySource flag, poll because the role runs actions without waiting, and capture console
 * output. Other tests check that the platform's custom action types follow the role's actions and
 * presets. The last test checks that removing a camera strips it from actions, presets and camera
 * status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Genetec.Sdk;
using Genetec.Sdk.Actions;
using Genetec.Sdk.Actions.CustomAction;
using Genetec.Sdk.Events;
using SmartSearch.Plugin;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Request;
using Stubs.Camera;
using Xunit;

namespace SmartSearch.Tests
{
    /// <summary>
    /// The platform's side of actions and presets on the started role: custom actions raised by
    /// event-to-action rules, the custom action types kept in step, a camera removed.
    /// </summary>
    public class RoleActionTests : IDisposable
    {
        private readonly RoleHost _host = new RoleHost();

        public void Dispose() => _host.Dispose();

        private Guid Cam1 => _host.Cameras[0].Guid;
        private Guid Cam2 => _host.Cameras[1].Guid;

        /// <summary>
        /// First throws if no action of that name is listed, so a missing builtin fails here rather
        /// than during the run.
        /// </summary>
        private ActionDataInfo Action(string name) => _host.Request<GetActionList>("get.action.list").list.First(a => a.name == name);

        /// <summary>
        /// HTTP actions need the camera's credentials; the run itself does not wait for the check.
        /// </summary>
        private void Authorize()
        {
            _host.Request("set.cam.auth", new SetCamAuth { cams = Cam1 + "," + Cam2, username = RoleHost.User, password = RoleHost.Password }.Serialize());
        }

        private void Raise(Guid type, bool applySource, string cams, Guid? source = null)
        {
            // The payload is serialized to bytes and turned back into a UTF-8 string because
            // CustomAction takes its payload as text. Without a source argument the event comes
            // from the first camera.
            var payload = new ActionPayload { applySource = applySource, cams = cams }.Serialize();
            _host.Engine.RaiseAction(new CustomAction
            {
                ActionName = "Custom action",
                CustomActionType = type,
                Payload = Encoding.UTF8.GetString(payload),
                Recipient = _host.Role.Guid,
                SourceEvent = new Event { Type = EventType.CustomEventOccurred, SourceEntity = source ?? Cam1, EventName = "Custom event" },
            });
        }

        /// <summary>
        /// Requests are filtered by the action name the stub recorded, so different commands to the
        /// same camera are told apart.
        /// </summary>
        private static List<CameraRequest> Received(CameraStub stand, string action) => stand.Requests.Where(r => r.Action == action).ToList();

        /// <summary>
        /// The role runs the action without waiting for it: polled, 5 s at most.
        /// </summary>
        private static bool WaitFor(Func<bool> done)
        {
            // Up to 100 tries 50 ms apart. The final done() call decides the result, so a
            // condition met during the last sleep still passes.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
            return done();
        }

        /// <summary>
        /// The stand-in's logger writes to the console.
        /// </summary>
        private static string Logged(System.Action run)
        {
            var old = Console.Out;
            var text = new StringWriter();
            // Console.Out is process-wide, so the old writer is restored in finally even if run
            // throws. Synchronized guards the StringWriter against writes from other threads.
            Console.SetOut(TextWriter.Synchronized(text));
            try { run(); }
            finally { Console.SetOut(old); }
            return text.ToString();
        }

        [Fact]
        public void HttpActionOnPayloadCamerasReachesTheCamera()
        {
            Authorize();
            // applySource is false, so only the payload camera, the second one, should receive the
            // flash request.
            Raise(Action("Warning Light On").guid, false, Cam2.ToString());

            Assert.True(WaitFor(() => Received(_host.Stands[1], "set.strobeled.flash").Count == 1));
            Assert.Equal("POST", Received(_host.Stands[1], "set.strobeled.flash")[0].Method);
            Assert.Equal("{\"flashTime\": 10}", Received(_host.Stands[1], "set.strobeled.flash")[0].Body);
            // The first camera is the event's source but must get nothing, because applySource is
            // false.
            Assert.Empty(Received(_host.Stands[0], "set.strobeled.flash"));

            // An action run by hand or by a schedule comes with no source event.
            var payload = new ActionPayload { applySource = true, cams = Cam1.ToString() }.Serialize();
            // Here applySource is true but there is no SourceEvent; the run still reaches the
            // camera named in the payload.
            _host.Engine.RaiseAction(new CustomAction { ActionName = "Custom action", CustomActionType = Action("Warning Light Off").guid, Payload = Encoding.UTF8.GetString(payload), Recipient = _host.Role.Guid });
            Assert.True(WaitFor(() => Received(_host.Stands[0], "set.strobeled.flash").Count == 1));
        }

        [Fact]
        public void PresetRunsItsActionOnItsOwnAndThePayloadCamerasOnce()
        {
            Authorize();
            var preset = new PresetDataInfo { guid = Guid.NewGuid(), name = "Lights", actionId = Action("White LED On").guid, cams = Cam1.ToString() };
            _host.Request("set.preset.data", new SetPresetData { list = new List<PresetDataInfo> { preset } }.Serialize());

            // The payload lists both cameras, the first again after the preset's own. Each camera
            // must still get the command exactly once.
            Raise(preset.guid, false, Cam2 + ";" + Cam1);

            Assert.True(WaitFor(() => Received(_host.Stands[0], "ptz.control").Count > 0 && Received(_host.Stands[1], "ptz.control").Count > 0));
            // Once both cameras have been reached, the 300 ms pause gives any duplicate request
            // time to arrive before Assert.Single checks for exactly one.
            Thread.Sleep(300);
            Assert.All(_host.Stands, s => Assert.Equal("{\"cmd\": \"lightOn\"}", Assert.Single(Received(s, "ptz.control")).Body));
        }

        [Fact]
        public void UnknownGuidNonCustomActionAndNoCameraRunNothing()
        {
            Authorize();
            var light = Action("Warning Light On").guid;
            var log = Logged(() =>
            {
                // A random Guid matches no action or preset, which is logged as action not found.
                Raise(Guid.NewGuid(), false, Cam1.ToString());
                // A plain ActionBase, not a CustomAction, is only logged by its type and name.
                _host.Engine.RaiseAction(new ActionBase { Type = Genetec.Sdk.ActionType.None, ActionName = "Other action", SourceEvent = new Event { Type = EventType.CustomEventOccurred, SourceEntity = Cam1, EventName = "Custom event" } });
                // An empty camera list with applySource false leaves no camera, which is logged as
                // no camera resolved.
                Raise(light, false, "");
            });

            Assert.Contains("action not found", log);
            Assert.Contains("OnActionReceived None: Other action", log);
            Assert.Contains("no camera resolved", log);
            // An action that does run, on the other camera, marks the point by which any run
            // would have reached the camera.
            Raise(Action("Warning Light Off").guid, false, Cam2.ToString());
            Assert.True(WaitFor(() => Received(_host.Stands[1], "set.strobeled.flash").Count == 1));
            // The first camera, named in two of the three ignored raises, must have received
            // nothing.
            Assert.Empty(Received(_host.Stands[0], "set.strobeled.flash"));
        }

        [Fact]
        public void SourceCameraIsAddedOnlyWhenItIsAKnownCamera()
        {
            Authorize();
            var light = Action("Warning Light On").guid;
            var log = Logged(() =>
            {
                // The role itself and an unknown Guid are sources that are not cameras, so neither
                // adds a camera and each logs once.
                Raise(light, true, null, _host.Role.Guid);
                Raise(light, true, null, Guid.NewGuid());
            });
            // Exactly two lines mention it, one for each raise above.
            Assert.Equal(2, log.Split('\n').Count(l => l.Contains("no camera resolved")));

            // A known camera as the source is enough, even with no payload cameras.
            Raise(light, true, null, Cam1);
            Assert.True(WaitFor(() => Received(_host.Stands[0], "set.strobeled.flash").Count == 1));
            Assert.Empty(Received(_host.Stands[1], "set.strobeled.flash"));
        }

        [Fact]
        public void DuplicateCamerasRunOnceAndBadIdsAreDropped()
        {
            Authorize();
            // The list mixes a non-Guid, an empty entry, Guid.Empty, an id padded with spaces and
            // a repeat. With applySource true the source, the first camera, repeats once more.
            var log = Logged(() => Raise(Action("Warning Light On").guid, true, $"bad;;{Cam1};{Guid.Empty}; {Cam2} ;{Cam1}", Cam1));

            // The log shows the resolved list in first-seen order: bad, empty and Guid.Empty
            // entries are dropped, spaces trimmed and repeats removed.
            Assert.Contains($"cams:{Cam1};{Cam2} ", log);
            Assert.True(WaitFor(() => Received(_host.Stands[0], "set.strobeled.flash").Count > 0 && Received(_host.Stands[1], "set.strobeled.flash").Count > 0));
            Thread.Sleep(300);
            Assert.All(_host.Stands, s => Assert.Single(Received(s, "set.strobeled.flash")));
        }

        [Fact]
        public void CustomActionTypesFollowActionsAndPresets()
        {
            string prefix = Global.ManufacturerName + ": ";
            Func<Dictionary<Guid, CustomActionTypeDescriptor>> types = () => _host.System.GetCustomActionTypeDescriptors().ToDictionary(d => d.Id);
            // Twelve descriptors under the manufacturer prefix exist before anything is saved, the
            // same count as the builtin actions in StartsAndListsTheBuiltinActions.
            Assert.Equal(12, types().Values.Count(d => d.Name.StartsWith(prefix)));
            // A prefixed type the role has no action or preset for is added straight to the
            // system; the saves below must remove it.
            var stale = new CustomActionTypeDescriptor(Guid.NewGuid(), prefix + "Gone");
            _host.System.AddOrUpdateCustomActionType(stale);

            var action = new ActionDataInfo { guid = Guid.NewGuid(), ts = 1, buildin = BuiltinKind.UserDefine, name = "Flash", desc = "flash once", icon = "Icons/1_like.png", actionType = Plugin.Common.ActionType.HttpPost, url = "/cgi-bin/operator/operator.cgi?action=set.strobeled.flash&format=json", body = "{\"flashTime\": 5}", expected = "succeed" };
            _host.Request("set.action.data", new SetActionData { list = new List<ActionDataInfo> { action } }.Serialize());
            var preset = new PresetDataInfo { guid = Guid.NewGuid(), name = "Gate", actionId = action.guid, cams = Cam1.ToString() };
            _host.Request("set.preset.data", new SetPresetData { list = new List<PresetDataInfo> { preset } }.Serialize());

            // Saving actions or presets brings every prefixed type in step, which drops the stale
            // one.
            Assert.False(types().ContainsKey(stale.Id));
            Assert.Equal(prefix + "Flash", types()[action.guid].Name);
            Assert.Equal("flash once", types()[action.guid].Description);
            Assert.True(types()[action.guid].HandleByServer);
            // A preset's type gets the preset name with <preset> appended, and takes its
            // description from its action.
            Assert.Equal(prefix + "Gate<preset>", types()[preset.guid].Name);
            Assert.Equal("flash once", types()[preset.guid].Description);

            action.name = "Flash twice";
            action.desc = "flash two times";
            _host.Request("set.action.data", new SetActionData { list = new List<ActionDataInfo> { action } }.Serialize());
            Assert.Equal(prefix + "Flash twice", types()[action.guid].Name);
            // Renaming the action also updates the preset type's description, since that
            // description comes from the action.
            Assert.Equal("flash two times", types()[preset.guid].Description);

            _host.Request("del.preset.data", new DelPresetData { ids = preset.guid.ToString() }.Serialize());
            Assert.False(types().ContainsKey(preset.guid));
            _host.Request("del.action.data", new DelActionData { ids = action.guid.ToString() }.Serialize());
            Assert.False(types().ContainsKey(action.guid));
            // Deleting the preset and the action removes both types, leaving the count back at
            // twelve.
            Assert.Equal(12, types().Values.Count(d => d.Name.StartsWith(prefix)));
        }

        [Fact]
        public void RemovedCameraLeavesActionsPresetsAndStatusAndClientsAreTold()
        {
            var action = new ActionDataInfo { guid = Guid.NewGuid(), ts = 1, buildin = BuiltinKind.UserDefine, name = "Flash", icon = "Icons/1_like.png", actionType = Plugin.Common.ActionType.HttpPost, url = "/cgi-bin/operator/operator.cgi?action=set.strobeled.flash&format=json", body = "{\"flashTime\": 5}", expected = "succeed", cams = Cam1 + ";" + Cam2 };
            _host.Request("set.action.data", new SetActionData { list = new List<ActionDataInfo> { action } }.Serialize());
            var preset = new PresetDataInfo { guid = Guid.NewGuid(), name = "Gate", actionId = action.guid, cams = Cam2 + ";" + Cam1 };
            _host.Request("set.preset.data", new SetPresetData { list = new List<PresetDataInfo> { preset } }.Serialize());
            // TsConfig is read first so the test can show the role rewrites its configuration when
            // a camera goes away.
            long ts = RoleConfiguration.Deserialize(_host.Role.SpecificConfiguration).TsConfig;

            // Removing the second camera must strip it from the action's and the preset's camera
            // lists and from camera status.
            _host.Engine.RemoveEntity(Cam2);

            Assert.Equal(Cam1.ToString(), _host.Request<GetActionList>("get.action.list").list.Single(a => a.guid == action.guid).cams);
            Assert.Equal(Cam1.ToString(), _host.Request<GetPresetList>("get.preset.list").list.Single(p => p.guid == preset.guid).cams);
            Assert.Equal(new[] { Cam1 }, _host.Request<GetCamStatus>("get.cam.status").list.Select(c => c.guid));
            Assert.True(RoleConfiguration.Deserialize(_host.Role.SpecificConfiguration).TsConfig > ts);
        }
    }
}
