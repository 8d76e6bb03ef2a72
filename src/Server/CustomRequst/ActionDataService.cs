/*
 * Keeps an in-memory cache of action definitions keyed by guid, filled lazily from the database
 * and reconciled against a fixed built-in list, and answers list, get, snapshot, save and delete
 * requests as serialized byte payloads. Test and Exec run an action on cameras through the
 * executor, first synthesizing speech for audio-speech actions. A camera-removal event strips that
 * camera's id from every action's cams string and from presets, then fires the config-changed
 * callback once if anything changed. Most public methods call Load first, and Clear forces the
 * next call to reload.
 */
using Genetec.Sdk.Diagnostics.Logging.Core;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Audio;
using SmartSearch.Plugin.Common.Request;
using SmartSearch.Plugin.Server.Database;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SmartSearch.Plugin.Server.CustomRequst
{
    internal class ActionDataService : IDisposable
    {
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(ActionDataService));
        /// <summary>
        /// Actions by guid, shared by request handlers and the camera-removal handler; it holds
        /// both stored and built-in actions once Load has run.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ActionDataInfo> _cache = new ConcurrentDictionary<Guid, ActionDataInfo>();
        private readonly ActionDataDao _dao;
        private readonly ActionExecutor _executor;
        private readonly PresetDataService _presetData;
        /// <summary>
        /// Invoked at most once per camera removal, and only when some action or preset actually
        /// lost that camera.
        /// </summary>
        private readonly Action _onConfigChanged;
        /// <summary>
        /// Read and set inside _loadLock in Load; Clear resets it.
        /// </summary>
        private bool _loaded;
        private readonly object _loadLock = new object();
        private bool _disposed;

        // Action built-in seed list
        private static readonly ActionDataInfo[] s_builtinActions = new[]
        {
            new ActionDataInfo { name = "Day-night shift - Auto Mode", icon = "Icons/3_two-way.png",    url = "/cgi-bin/operator/operator.cgi?action=set.multi.camera.setting&format=json", body = "{\"sceneList\":[{\"scene\":0, \"irCutFilter\":0}]}" },
            new ActionDataInfo { name = "Day-night shift - Day Mode",  icon = "Icons/3_sun.png",        url = "/cgi-bin/operator/operator.cgi?action=set.multi.camera.setting&format=json", body = "{\"sceneList\":[{\"scene\":0, \"irCutFilter\":2}]}" },
            new ActionDataInfo { name = "Day-night shift - Night Mode", icon = "Icons/3_moon.png",      url = "/cgi-bin/operator/operator.cgi?action=set.multi.camera.setting&format=json", body = "{\"sceneList\":[{\"scene\":0, \"irCutFilter\":1}]}" },
            new ActionDataInfo { name = "Defog Off",     icon = "Icons/2_fan-off.png",    url = "/cgi-bin/operator/operator.cgi?action=set.multi.camera.setting&format=json", body = "{\"sceneList\":[{\"scene\":0, \"defogMode\":0}]}" },
            new ActionDataInfo { name = "Defog On",      icon = "Icons/2_fan-on.png",     url = "/cgi-bin/operator/operator.cgi?action=set.multi.camera.setting&format=json", body = "{\"sceneList\":[{\"scene\":0, \"defogMode\":1}]}" },
            new ActionDataInfo { name = "Manual Wiper",  icon = "Icons/2_wiper-on.png",   url = "/cgi-bin/operator/operator.cgi?action=set.ptz.wiper&format=json",             body = "{\"manualWiper\": 1}" },
            new ActionDataInfo { name = "Privacy Off",   icon = "Icons/1_happy.png",      url = "/cgi-bin/operator/operator.cgi?action=set.privacy.protection&format=json",     body = "{\"enable\": 0}" },
            new ActionDataInfo { name = "Privacy On",    icon = "Icons/6_face.png",       url = "/cgi-bin/operator/operator.cgi?action=set.privacy.protection&format=json",     body = "{\"enable\": 1}" },
            new ActionDataInfo { name = "Warning Light Off", icon = "Icons/2_light-off.png", url = "/cgi-bin/operator/operator.cgi?action=set.strobeled.flash&format=json",  body = "{\"flashTime\": 0}" },
            new ActionDataInfo { name = "Warning Light On",  icon = "Icons/2_light-on.png",  url = "/cgi-bin/operator/operator.cgi?action=set.strobeled.flash&format=json",  body = "{\"flashTime\": 10}" },
            new ActionDataInfo { name = "White LED Off", icon = "Icons/2_torch-off.png",  url = "/cgi-bin/operator/operator.cgi?action=ptz.control&format=json",              body = "{\"cmd\": \"lightOff\"}" },
            new ActionDataInfo { name = "White LED On",  icon = "Icons/2_torch-on.png",   url = "/cgi-bin/operator/operator.cgi?action=ptz.control&format=json",              body = "{\"cmd\": \"lightOn\"}" },
        };

        /// <summary>
        /// Subscribes to camera removal here, so the handler can run before any request has called
        /// Load; it calls Load itself for that reason. Dispose removes the subscription.
        /// </summary>
        public ActionDataService(ActionDataDao dao, ActionExecutor executor, PresetDataService presetData, Action onConfigChanged)
        {
            _dao = dao;
            _executor = executor;
            _presetData = presetData;
            _onConfigChanged = onConfigChanged;
            Global.EntityMonitor.ValidCameraRemoved += OnValidCameraRemoved;
        }

        public void Load()
        {
            // A call made while loading waits for that load, and the flag is set only once the
            // load is done, so a failed load is tried again; Clear resets it so the next call
            // reloads from the database.
            lock (_loadLock)
            {
                if (_loaded)
                    return;
                foreach (var a in _dao.LoadAll())
                    _cache[a.guid] = a;
                LoadBuiltinFiles();
                _loaded = true;
            }
            GlobalLogger.Info(_logger, $"Loaded {_cache.Count} actions");
        }

        private void LoadBuiltinFiles()
        {
            // Stored built-ins indexed by name; two stored built-ins with the same name make
            // ToDictionary throw, which fails Load and leaves _loaded false. Entries still in this
            // map after the first loop have no matching seed.
            Dictionary<string, ActionDataInfo> buildin = (from x in _cache where x.Value.buildin == BuiltinKind.Builtin select x.Value).ToDictionary(x => x.name);

            foreach (var b in s_builtinActions)
            {
                // The shared static seeds get their fixed fields set before comparison, so these
                // values count toward the equality check.
                b.buildin = BuiltinKind.Builtin;
                b.actionType = ActionType.HttpPost;
                b.expected = "succeed";
                if (buildin.TryGetValue(b.name, out ActionDataInfo exist))
                {
                    // A stored built-in that matches its seed on every field is kept with its
                    // existing guid, and the seed object itself is not cached.
                    if (b.icon == exist.icon && b.url == exist.url && b.body == exist.body &&
                        b.buildin == exist.buildin && b.actionType == exist.actionType && b.expected == exist.expected)
                    {
                        buildin.Remove(b.name);
                        continue;
                    }
                }
                //add
                b.guid = Guid.NewGuid();
                GlobalLogger.Info(_logger, $"Add builtin action id:{b.guid} name:{b.name}");
                _dao.Save(b);
                _cache[b.guid] = b;
            }

            // Whatever was not matched is a stored built-in with no seed of that name, or an
            // outdated version of a changed seed; both are removed from the database and the
            // cache.
            foreach (var kv in buildin)
            {
                //removed
                Guid id = kv.Value.guid;
                GlobalLogger.Info(_logger, $"Del builtin action id:{id} name:{kv.Value.name}");
                _dao.DeleteOne(id);
                _cache.TryRemove(id, out _);
            }
        }

        public void Clear()
        {
            // Empties the cache and drops the loaded flag without touching the database, so the
            // next Load rebuilds everything from stored data.
            _cache.Clear();
            _loaded = false;
        }

        /// <summary>
        /// Returns null when the guid is unknown.
        /// </summary>
        public ActionDataInfo Get(Guid actionId)
        {
            Load();
            if (_cache.TryGetValue(actionId, out ActionDataInfo action))
                return action;
            return null;
        }

        public byte[] GetList()
        {
            Load();
            GetActionList resp = new GetActionList
            {
                list = _cache.Values.ToList(),
            };
            return resp.Serialize();
        }

        public Dictionary<Guid, ActionDataInfo> Snapshot()
        {
            Load();
            // A new dictionary, but its values are the same ActionDataInfo objects held in the
            // cache.
            return _cache.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        public byte[] Set(byte[] data)
        {
            SetActionData req = JsonMessage<SetActionData>.Deserialize(data);
            // A missing request or list still reports success, without loading.
            if (req?.list == null)
                return ExecResult.Ok();
            Load();
            // Each item is saved, then overwrites the cached entry with the same guid or is added
            // if new.
            foreach (ActionDataInfo item in req.list)
            {
                GlobalLogger.Info(_logger, $"Save action id:{item.guid} name:{item.name}");
                _dao.Save(item);
                _cache[item.guid] = item;
            }
            return ExecResult.Ok();
        }

        public byte[] Delete(byte[] data)
        {
            DelActionData req = JsonMessage<DelActionData>.Deserialize(data);
            // ids is a ';'-separated guid list, such as "id1; bad ;id2": entries are trimmed,
            // unparsable ones like "bad" are skipped, and built-ins found in the cache are never
            // deleted.
            if (string.IsNullOrEmpty(req?.ids))
                return ExecResult.Ok();
            Load();
            foreach (string raw in req.ids.Split(';'))
            {
                if (!Guid.TryParse(raw.Trim(), out Guid id))
                    continue;
                if (_cache.TryGetValue(id, out ActionDataInfo action) && action.buildin == BuiltinKind.Builtin)
                {
                    GlobalLogger.Info(_logger, $"Skip delete built-in action {action.name}");
                    continue;
                }
                // An id that is not cached is still passed to DeleteOne, and its name logs as
                // empty.
                GlobalLogger.Info(_logger, $"Delete action id:{id} name:{action?.name}");
                _dao.DeleteOne(id);
                _cache.TryRemove(id, out _);
            }
            return ExecResult.Ok();
        }

        public async Task<byte[]> Test(byte[] data)
        {
            // Tests the action exactly as sent in the request, whether or not it has been saved,
            // so no Load is needed.
            TestActionData req = JsonMessage<TestActionData>.Deserialize(data);

            if (req?.item == null)
                return new TestActionResponse { results = new List<ActionTestResult>() }.Serialize();

            // cams:"id;id"
            List<Guid> camIds = (req.item.cams ?? string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => Guid.TryParse(x.Trim(), out Guid g) ? g : (Guid?)null)
                .Where(x => x.HasValue)
                .Select(x => x.Value)
                .Distinct()
                .ToList();

            GlobalLogger.Info(_logger, $"Test action id:{req.item.guid} name:{req.item.name} cams:{camIds.Count}");

            byte[] testSound = null;
            if (req.item.actionType == ActionType.AudioSpeech && !string.IsNullOrWhiteSpace(req.item.body))
            {
                // A voice named in the request takes precedence over the executor's current voice.
                string voiceName = string.IsNullOrWhiteSpace(req.voiceName) ? _executor.CurrentVoiceName : req.voiceName;
                testSound = await TtsSynthesizer.SynthesizeAsync(req.item.body, voiceName);
            }

            // Cameras are tested concurrently, all sharing the one synthesized clip; with no valid
            // cameras, WhenAll returns an empty array.
            ActionTestResult[] testResults = await Task.WhenAll(camIds.Select(camId =>
                _executor.TestOneAsync(req.item, camId, testSound)));
            List<ActionTestResult> results = testResults == null
               ? new List<ActionTestResult>()
               : testResults.ToList();
            if (results.Count == 0)
            {
                GlobalLogger.Info(_logger, $"Test action id:{req.item.guid} name:{req.item.name} cams:{camIds.Count} resulte count is empty");
            }

            return new TestActionResponse { results = results }.Serialize();
        }

        public async Task<byte[]> Exec(byte[] data)
        {
            ExecActionData req = JsonMessage<ExecActionData>.Deserialize(data);
            Load();
            // Unlike Test, Exec runs only a saved action looked up by id, on the single camera
            // named in the request.
            if (!_cache.TryGetValue(req.actionId, out ActionDataInfo action))
            {
                GlobalLogger.Info(_logger, $"actionId:{req.actionId} not exist");
                return ExecResult.Fail(StatusValue.ActionEmpty);
            }
            GlobalLogger.Info(_logger, $"Test action id:{action.guid} name:{action.name}");

            byte[] testSound = null;
            if (action.actionType == ActionType.AudioSpeech && !string.IsNullOrWhiteSpace(action.body))
            {
                // No per-request voice here; the executor's current voice is always used.
                string voiceName = _executor?.CurrentVoiceName;
                testSound = await TtsSynthesizer.SynthesizeAsync(action.body, voiceName);
            }

            ActionTestResult result = await _executor.TestOneAsync(action, req.cameraId, testSound);
            // The executor's result status is passed into the response through ExecResult.Fail.
            return ExecResult.Fail(result.status);

        }

        private void OnValidCameraRemoved(object sender, EntityMonitorCameraRemovedEventArgs e)
        {
            // After Dispose, any event still delivered is ignored.
            if (_disposed)
                return;
            Guid removed = e.CameraId;
            try
            {
                Load();
                bool dirty = false;
                foreach (ActionDataInfo action in _cache.Values)
                {
                    if (string.IsNullOrEmpty(action.cams))
                        continue;
                    // For example, with cams "A;B" and A removed, cams becomes "B"; with cams "A"
                    // it becomes null. Entries that are not removed keep their original text.
                    List<string> remaining = action.cams.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    int removedCount = remaining.RemoveAll(c => Guid.TryParse(c.Trim(), out Guid g) && g == removed);
                    if (removedCount > 0)
                    {
                        action.cams = remaining.Count > 0 ? string.Join(";", remaining) : null;
                        // Each changed action is saved right away, so the database matches the
                        // cache even if a later action fails.
                        _dao.Save(action);
                        dirty = true;
                        GlobalLogger.Info(_logger,
                            $"Removed camera {removed} from action {action.guid} '{action.name}', remaining cams: {remaining.Count}");
                    }
                }
                // Presets are cleaned of the same camera; their change also counts toward
                // notifying clients.
                if (_presetData.RemoveCameraFromCams(removed) > 0) dirty = true;
                if (dirty)
                {
                    GlobalLogger.Info(_logger, $"Camera {removed} removed, config changed, notifying clients");
                    _onConfigChanged?.Invoke();
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"OnValidCameraRemoved camera:{removed} failed: {ex.Message}");
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // Guarded because Global.EntityMonitor may be null by the time the service is
            // disposed.
            if (Global.EntityMonitor != null)
            {
                Global.EntityMonitor.ValidCameraRemoved -= OnValidCameraRemoved;
            }
        }
    }
}
