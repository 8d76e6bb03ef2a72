/*
 * Keeps the system configuration's custom action types in step with the plugin's action and preset
 * records. Update snapshots both services and can reseed a per-id signature cache. UpdateCore then
 * reads the configuration's existing descriptors and removes those with the manufacturer prefix
 * whose action, or whose preset's parent action, no longer exists. It adds or rewrites a
 * descriptor for each action and each resolvable preset whose name, description or cached
 * signature differs. The signature cache _lastSig is what lets an icon change trigger a rewrite,
 * since the descriptor comparison itself checks only name and description.
 */
using System;
using System.Collections.Generic;
using Genetec.Sdk;
using Genetec.Sdk.Actions.CustomAction;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Resources;
using SmartSearch.Plugin.Server.CustomRequst;

namespace SmartSearch.Plugin.Server.CustomAction
{
    class ActionDescriptorUpdater
    {
        public ActionDescriptorUpdater(IEngine engine, ActionDataService actionData, PresetDataService presetData)
        {
            _engine = engine;
            _actionData = actionData;
            _presetData = presetData;
        }

        /// <summary>
        /// With load set, the cache is cleared and seeded from the current snapshots, so the pass
        /// that follows rewrites nothing for descriptors whose name and description already match.
        /// Without load, an id missing from the cache forces a rewrite. Any exception, including
        /// one from a configuration call, is logged and swallowed, so a failed pass keeps whatever
        /// changes it had already applied.
        /// </summary>
        public void Update(bool load = false)
        {
            try
            {
                var dicAction = _actionData.Snapshot();
                var dicPreset = _presetData.Snapshot();
                GlobalLogger.Info(_logger, $"Update load:{load} actions:{dicAction.Count} presets:{dicPreset.Count}");
                if (load)
                {
                    _lastSig.Clear();
                    SeedSig(dicAction, dicPreset);
                }
                UpdateCore(dicAction, dicPreset);
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"UpdateDescriptor failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Computes the same signatures UpdateCore would, without touching the configuration. A
        /// preset is seeded only when its actionId resolves to an action; it uses its own name plus
        /// the "&lt;preset&gt;" suffix with the action's description and icon.
        /// </summary>
        private void SeedSig(Dictionary<Guid, ActionDataInfo> dicAction, Dictionary<Guid, PresetDataInfo> dicPreset)
        {
            var prefix = Global.ManufacturerName + ": ";
            foreach (var kv in dicAction)
            {
                var name = prefix + kv.Value.name;
                _lastSig[kv.Key] = BuildSig(name, kv.Value.desc, kv.Value.icon);
            }
            foreach (var kv in dicPreset)
            {
                if (dicAction.TryGetValue(kv.Value.actionId, out var info))
                {
                    var name = prefix + kv.Value.name + "<preset>";
                    _lastSig[kv.Key] = BuildSig(name, info.desc, info.icon);
                }
            }
        }

        /// <summary>
        /// Joins the three fields with '|'; e.g. name "M: Alarm", desc "d" and icon "a.png" give
        /// "M: Alarm|d|a.png". A null field concatenates as empty, so null and empty values give
        /// the same signature.
        /// </summary>
        private static string BuildSig(string name, string desc, string icon)
        {  
             return name + "|" + desc + "|" + icon;
        }

        private void UpdateCore(Dictionary<Guid, ActionDataInfo> dicAction, Dictionary<Guid, PresetDataInfo> dicPreset)
        {
            // If the system configuration entity is not returned, the pass ends here with nothing
            // removed or added and the cache unchanged.
            var cfg = (SystemConfiguration)_engine.GetEntity(SystemConfiguration.SystemConfigurationGuid);
            if (cfg == null)
            {
                GlobalLogger.Info(_logger, "UpdateDescriptor: SystemConfiguration is null");
                return;
            }
            GlobalLogger.Info(_logger, "UpdateDescriptor");
            var typeDescriptors = cfg.GetCustomActionTypeDescriptors();
            var dicType = new Dictionary<Guid, CustomActionTypeDescriptor>();
            var prefix = Global.ManufacturerName + ": ";
            // Only descriptors whose name starts with the manufacturer prefix are treated as this
            // plugin's; others are never touched. An owned descriptor goes into dicType when its
            // id is an action id, or a preset id whose parent action still exists; otherwise it is
            // removed from the configuration and its cache entry dropped.
            foreach (var desc in typeDescriptors)
            {
                if (desc.Name.StartsWith(prefix))
                {
                    if (dicAction.ContainsKey(desc.Id)) { dicType.Add(desc.Id, desc); }
                    else if (dicPreset.TryGetValue(desc.Id, out var preset) && dicAction.ContainsKey(preset.actionId)) { dicType.Add(desc.Id, desc); }
                    else
                    {
                        GlobalLogger.Info(_logger, $"remove action desc {desc.Name}");
                        cfg.RemoveCustomActionType(desc.Id);
                        _lastSig.Remove(desc.Id);
                    }
                }
            }

            foreach (var kv in dicAction)
            {
                var actionId = kv.Key;
                var action = kv.Value;
                var name = prefix + action.name;

                var sig = BuildSig(name, action.desc, action.icon);
                // Rewrite when the descriptor is absent, its name or description differs, or the
                // cached signature is missing or different; e.g. changing only an action's icon
                // leaves name and description equal but changes the signature, so the descriptor
                // is rewritten.
                if(!dicType.TryGetValue(actionId, out var actionDesc) ||
                    !(actionDesc.Name == name) ||
                    !(actionDesc.Description == action.desc) ||
                    !_lastSig.TryGetValue(actionId, out var last) ||
                    !(last == sig))
                {
                    GlobalLogger.Info(_logger, $"update action desc {name}");
                    // The descriptor is rebuilt whole rather than edited; the cache is updated
                    // only after AddOrUpdateCustomActionType returns, so if that call throws, the
                    // next pass sees the old signature and tries again.
                    var newDesc = new CustomActionTypeDescriptor(actionId, name)
                    {
                        Description = action.desc,
                        SupportedActionUsage = (ActionUsage)0xFFFFFFF,
                        HandleByServer = true,
                    };
                    TryLoadIcon(newDesc, action.icon);
                    cfg.AddOrUpdateCustomActionType(newDesc);
                    _lastSig[actionId] = sig;
                }
            }

            // Presets follow the same rule as actions but take the parent action's description and
            // icon; a preset whose actionId is not among the actions is skipped here, and any
            // owned descriptor it had was removed above.
            foreach (var kv in dicPreset)
            {
                var presetId = kv.Key;
                var preset = kv.Value;
                if (dicAction.TryGetValue(preset.actionId, out var action))
                {
                    var name = prefix + preset.name + "<preset>";
                    var sig = BuildSig(name, action.desc, action.icon);
                    if (!dicType.TryGetValue(presetId, out var actionDesc) ||
                        !(actionDesc.Name == name) ||
                        !(actionDesc.Description == action.desc) ||
                        !_lastSig.TryGetValue(presetId, out var last) ||
                        !(last == sig))
                    {
                        GlobalLogger.Info(_logger, $"update action desc {name}");
                        var newDesc = new CustomActionTypeDescriptor(presetId, name)
                        {
                            Description = action.desc,
                            SupportedActionUsage = (ActionUsage)0xFFFFFFF,
                            HandleByServer = true,
                        };
                        TryLoadIcon(newDesc, action.icon);
                        cfg.AddOrUpdateCustomActionType(newDesc);
                        _lastSig[presetId] = sig;
                    }
                }
            }
        }

        /// <summary>
        /// A null or empty path leaves Icon unset; a failed load is only logged, and the caller
        /// still adds the descriptor without an icon.
        /// </summary>
        private static void TryLoadIcon(CustomActionTypeDescriptor desc, string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { SetIcon(desc, path); }
            catch (Exception ex) { GlobalLogger.Info(_logger, $"TryLoadIcon {path} failed: {ex.Message}"); }
        }

        /// <summary>
        /// Kept apart so that a missing WPF runtime fails only this call, inside the caller's try.
        /// </summary>
        private static void SetIcon(CustomActionTypeDescriptor desc, string path)
        {
            desc.Icon = GlobalImage.GetIcon(path);
        }

        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(ActionDescriptorUpdater));
        private readonly IEngine _engine;
        private readonly ActionDataService _actionData;
        private readonly PresetDataService _presetData;
        /// <summary>
        /// Signature last written or seeded per descriptor id; it persists across Update calls and
        /// is cleared only on a load pass or when a descriptor is removed.
        /// </summary>
        private readonly Dictionary<Guid, string> _lastSig = new Dictionary<Guid, string>();
    }
}
