/*
 * Keeps an in-memory cache of preset records mirrored from PresetDataDao and answers the preset
 * requests from it. Each method that reads or writes presets calls Load first, which fills the
 * cache from the database once; Clear empties the cache and resets the flag so the next call
 * reloads. Writes go to the database first and then to the cache, and Set skips presets whose
 * action the optional ActionValidator rejects. RemoveCameraFromCams edits cached presets in place
 * and saves each one it changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Server.Database;
using Logger = Genetec.Sdk.Diagnostics.Logging.Core.Logger;

namespace SmartSearch.Plugin.Server.CustomRequst
{
    internal class PresetDataService
    {
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(PresetDataService));

        /// <summary>Validates that a referenced action exists.</summary>
        public Func<Guid, bool> ActionValidator { get; set; }

        private readonly ConcurrentDictionary<Guid, PresetDataInfo> _cache = new ConcurrentDictionary<Guid, PresetDataInfo>();
        private readonly PresetDataDao _dao;
        /// <summary>
        /// Set under _loadLock once a load is done; a call made while loading waits for it.
        /// </summary>
        private bool _loaded;
        private readonly object _loadLock = new object();

        public PresetDataService(PresetDataDao dao)
        {
            _dao = dao;
        }

        /// <summary>
        /// Load all presets from DB into cache once.
        /// </summary>
        public void Load()
        {
            lock (_loadLock)
            {
                if (_loaded) return;
                // Database rows overwrite any cached entries with the same guid.
                foreach (var p in _dao.LoadAll())
                    _cache[p.guid] = p;
                _loaded = true;
            }
            // Reached only by the call that did the load, since the early return above skips this
            // log.
            GlobalLogger.Info(_logger, string.Format("Loaded {0} presets", _cache.Count));
        }

        public void Clear()
        {
            _cache.Clear();
            // Not taken under _loadLock; the next Load call fills the cache from the database
            // again.
            _loaded = false;
        }

        /// <summary>
        /// Get the preset for a given ID from cache.
        /// </summary>
        public PresetDataInfo Get(Guid presetId)
        {
            Load();
            return _cache.TryGetValue(presetId, out var info) ? info : null;
        }

        public byte[] GetList()
        {
            Load();
            var result = new GetPresetList();
            // The list holds the cached objects themselves, in no defined order.
            result.list = _cache.Values.ToList();
            return result.Serialize();
        }

        /// <summary>
        /// Snapshot of all presets.
        /// </summary>
        public Dictionary<Guid, PresetDataInfo> Snapshot()
        {
            Load();
            // Copies the pairs into a new dictionary that callers can enumerate or change without
            // touching the cache; the preset objects themselves are shared.
            return _cache.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        public byte[] Set(byte[] data)
        {
            var setPreset = Common.Request.JsonMessage<SetPresetData>.Deserialize(data);
            // A missing body or list means there is nothing to save and still returns Ok.
            if (setPreset?.list == null)
                return ExecResult.Ok();

            Load();
            // Read once into a local so the whole batch uses the same validator; null means no
            // check.
            var validate = ActionValidator;
            foreach (var preset in setPreset.list)
            {
                if (validate != null && !validate(preset.actionId))
                {
                    GlobalLogger.Info(_logger, string.Format(
                        "Skip preset id:{0} name:{1} — actionId:{2} not found (action may have been deleted concurrently)",
                        preset.guid, preset.name, preset.actionId));
                    continue;
                }
                GlobalLogger.Info(_logger, string.Format("Save preset id:{0} name:{1}", preset.guid, preset.name));
                // Saved to the database before the cache, so a save that throws leaves that preset
                // out of the cache.
                _dao.Save(preset);
                _cache[preset.guid] = preset;
            }
            return ExecResult.Ok();
        }

        public byte[] Delete(byte[] data)
        {
            var delPreset = Common.Request.JsonMessage<DelPresetData>.Deserialize(data);
            if (string.IsNullOrEmpty(delPreset?.ids))
                return ExecResult.Ok();

            Load();
            // Ids here are separated by semicolons, unlike the comma lists in the camera requests;
            // ids that don't parse are ignored.
            var ids = delPreset.ids.Split(';');
            foreach (var id in ids)
            {
                if (Guid.TryParse(id.Trim(), out var guid))
                {
                    GlobalLogger.Info(_logger, string.Format("Delete preset id:{0}", guid));
                    _dao.DeleteOne(guid);
                    _cache.TryRemove(guid, out _);
                }
            }
            return ExecResult.Ok();
        }

        /// <summary>
        /// Remove a disassociated camera from all presets' cams list and persist.
        /// </summary>
        public int RemoveCameraFromCams(Guid cameraId)
        {
            Load();
            var count = 0;
            foreach (var preset in _cache.Values)
            {
                if (string.IsNullOrEmpty(preset.cams)) continue;
                // cams holds semicolon-separated guids. E.g. for guids X;Y;X with cameraId X, both
                // X entries are removed and cams becomes Y; removing the last guid stores null
                // rather than an empty string.
                var guids = preset.cams.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (guids.RemoveAll(c => Guid.TryParse(c.Trim(), out var g) && g == cameraId) > 0)
                {
                    preset.cams = guids.Count > 0 ? string.Join(";", guids) : null;
                    _dao.Save(preset);
                    count++;
                    GlobalLogger.Info(_logger, string.Format("Removed camera {0} from preset {1} '{2}', remaining cams: {3}",
                        cameraId, preset.guid, preset.name, guids.Count));
                }
            }
            // Returns the number of presets changed, not the number of entries removed.
            return count;
        }
    }
}
