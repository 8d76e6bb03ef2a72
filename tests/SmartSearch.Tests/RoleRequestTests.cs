/*
 * Sends client commands to a freshly started role and checks the replies. The commands cover
 * builtin actions, saving and deleting actions and presets, audio upload, role configuration
 * updates, server info, camera status and an unknown command. Each test gets its own RoleHost and
 * reads results back with the matching get command. NewAction builds a user-defined HTTP POST
 * action with a new Guid for the save tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Request;
using Xunit;

namespace SmartSearch.Tests
{
    /// <summary>
    /// The role started on the stand-in engine, answering client requests through RequestManager.
    /// </summary>
    public class RoleRequestTests : IDisposable
    {
        private readonly RoleHost _host = new RoleHost();

        public void Dispose() => _host.Dispose();

        private static ActionDataInfo NewAction(string name) => new ActionDataInfo
        {
            guid = Guid.NewGuid(),
            ts = 1,
            buildin = BuiltinKind.UserDefine,
            name = name,
            icon = "Icons/1_like.png",
            actionType = ActionType.HttpPost,
            url = "/cgi-bin/operator/operator.cgi?action=set.strobeled.flash&format=json",
            body = "{\"flashTime\": 5}",
            expected = "succeed",
        };

        [Fact]
        public void StartsAndListsTheBuiltinActions()
        {
            Assert.Contains(_host.Plugin.PluginStates, s => s.Description == "Plugin started");
            var list = _host.Request<GetActionList>("get.action.list").list;
            // A new role lists exactly twelve builtin actions.
            Assert.Equal(12, list.Count(a => a.buildin == BuiltinKind.Builtin));
        }

        [Fact]
        public void SavedActionIsListedAndBuiltinsSurviveDelete()
        {
            var action = NewAction("Flash");
            Assert.True(_host.Request<ExecResult>("set.action.data", new SetActionData { list = new List<ActionDataInfo> { action } }.Serialize()).IsOk);
            var builtin = _host.Request<GetActionList>("get.action.list").list.First(a => a.buildin == BuiltinKind.Builtin);
            Assert.Contains(_host.Request<GetActionList>("get.action.list").list, a => a.guid == action.guid && a.name == "Flash");

            // Ids are separated by semicolons; the builtin id is ignored while the user action is
            // deleted.
            _host.Request("del.action.data", new DelActionData { ids = builtin.guid + ";" + action.guid }.Serialize());

            var after = _host.Request<GetActionList>("get.action.list").list;
            Assert.Contains(after, a => a.guid == builtin.guid);
            Assert.DoesNotContain(after, a => a.guid == action.guid);
        }

        [Fact]
        public void PresetNeedsAnExistingAction()
        {
            var action = _host.Request<GetActionList>("get.action.list").list.First();
            var known = new PresetDataInfo { guid = Guid.NewGuid(), name = "known", actionId = action.guid, cams = _host.Cameras[0].Guid.ToString() };
            // This preset names an action Guid that does not exist and carries no cameras. The
            // role keeps the first preset and drops only this one from the same request.
            var unknown = new PresetDataInfo { guid = Guid.NewGuid(), name = "unknown", actionId = Guid.NewGuid() };

            _host.Request("set.preset.data", new SetPresetData { list = new List<PresetDataInfo> { known, unknown } }.Serialize());

            var list = _host.Request<GetPresetList>("get.preset.list").list;
            Assert.Contains(list, p => p.guid == known.guid);
            Assert.DoesNotContain(list, p => p.guid == unknown.guid);
        }

        [Fact]
        public void UploadedAudioIsListed()
        {
            // Three bytes of audio data are enough, since the listing must return them byte for
            // byte.
            var clip = new AudioFileInfo { guid = Guid.NewGuid(), name = "door", rate = 8000, channels = 1, bits = 16, duration = 1, data = new byte[] { 1, 2, 3 } };

            Assert.True(_host.Request<ExecResult>("upload.audio.file", new UploadAudioFile { list = new List<AudioFileInfo> { clip } }.Serialize()).IsOk);

            Assert.Contains(_host.Request<GetAudioFile>("get.audio.file").list, a => a.guid == clip.guid && a.data.SequenceEqual(clip.data));
        }

        [Fact]
        public void RoleConfigTakesTheClientTsAndOnlyTheFieldsSet()
        {
            // update.role.config replies with the whole configuration as text, which is parsed
            // here and compared with the role's stored configuration.
            var text = _host.Text("update.role.config", new UpdateRoleConfig { ts = 42, tileShow = 1, voiceName = "sapi:x" }.Serialize());

            var cfg = RoleConfiguration.Deserialize(text);
            // TsConfig takes the client's ts as given, 42, rather than a value of the role's own.
            Assert.Equal(42, cfg.TsConfig);
            Assert.Equal(1, cfg.TileShow);
            Assert.Equal("sapi:x", cfg.VoiceName);
            Assert.Equal(text, _host.Role.SpecificConfiguration);

            // The second update leaves tileShow out, so it stays 1, while an empty voiceName is
            // applied rather than ignored.
            cfg = RoleConfiguration.Deserialize(_host.Text("update.role.config", new UpdateRoleConfig { ts = 43, voiceName = "" }.Serialize()));
            Assert.Equal(43, cfg.TsConfig);
            Assert.Equal(1, cfg.TileShow);
            Assert.Equal("", cfg.VoiceName);
        }

        [Fact]
        public void ServerInfoListsTheSpeechVoices()
        {
            var info = _host.Request<GetServerInfo>("get.server.info");
            Assert.NotNull(info.serverAddresses);
            Assert.NotEmpty(info.voices);
            // Every voice name carries the sapi: prefix.
            Assert.All(info.voices, v => Assert.StartsWith("sapi:", v.name));
        }

        [Fact]
        public void CameraStatusListsTheMakersCameras()
        {
            var list = _host.Request<GetCamStatus>("get.cam.status").list;
            Assert.Equal(_host.Cameras.Select(c => c.Guid).OrderBy(g => g), list.Select(c => c.guid).OrderBy(g => g));
            // No credentials have been set on this host, so every camera reports NoAuth.
            Assert.All(list, c => Assert.Equal(StatusValue.NoAuth, c.status));
        }

        [Fact]
        public void UnknownCommandFails()
        {
            // An unrecognized command replies with an ExecResult whose message is ExecFail.
            Assert.Equal(StatusValue.ExecFail, _host.Request<ExecResult>("no.such.cmd").message);
        }
    }
}
