/*
 * Keeps the workspace's registered camera preset actions in step with the preset and action
 * dictionaries passed to Update. Each call unregisters actions whose preset is gone. It then
 * updates, or creates and registers, one CameraContextualAction per preset that has a matching
 * action entry, and finally renumbers priorities in name order. The registered instances live in
 * _actions, keyed by preset guid, so later calls update them in place.
 */
using Genetec.Sdk.Workspace.ContextualAction;
using Genetec.Sdk.Workspace.Services;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Resources;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Media;

namespace SmartSearch.Plugin.Client.ContextualAction
{
    public class CameraContextualActionMgr
    {
        private IContextualActionsService _service;
        //<GUID PresetGuid, CameraContextualAction>
        private Dictionary<Guid, CameraContextualAction> _actions = new Dictionary<Guid, CameraContextualAction>();
        public CameraContextualActionMgr(IContextualActionsService service)
        {
            _service = service;
        }
        public void Update(Dictionary<Guid, ActionDataInfo> dicAction, Dictionary<Guid, PresetDataInfo> dicPreset)
        {
            StaticLogger.Info("CameraContextualActionMgr Update");
            var lstDel = new List<CameraContextualAction>();
            // Removals are collected into lstDel first because a Dictionary cannot be changed
            // while it is being enumerated. The check looks up PresetId among dicPreset's keys, so
            // each key is expected to equal its info.guid.
            foreach (var item in _actions)
            {
                var action = item.Value;
                if (!dicPreset.ContainsKey(action.PresetId))
                {
                    lstDel.Add(action);
                }
            }
            foreach (var action in lstDel)
            {
                _service.Unregister(action);
                _actions.Remove(action.PresetId);
            }

            foreach (var item in dicPreset)
            {
                var info = item.Value;

                var camIds = new HashSet<Guid>();
                // A null cams string becomes empty. Entries that do not parse as a Guid, such as
                // the blank in "a;;b", are skipped, and repeated ids are kept once.
                var camEntries = (info.cams ?? "").Split(';');
                foreach (var s in camEntries)
                {
                    if (Guid.TryParse(s, out var id) && !camIds.Contains(id))
                    {
                        camIds.Add(id);
                    }
                }
                // A preset whose actionId is not in dicAction is neither added nor updated; an
                // action already registered for it stays registered with its old data.
                if (dicAction.TryGetValue(info.actionId, out var action))
                {
                    if (_actions.TryGetValue(info.guid, out var preset))
                    {
                        //update                        
                        if (preset.Name != info.name)
                        {
                            preset.Name = info.name;
                        }
                        // The icon bitmap is rebuilt only when the icon name changes.
                        if (preset.IconName != action.icon)
                        {
                            preset.IconName = action.icon;
                            //截取到的像素是透明的，导致图标没有显示，这里改个颜色
                            preset.Icon = GlobalImage.RecolorBitmapImage(GlobalImage.GetIcon(action.icon), System.Drawing.Color.White, System.Drawing.Color.Black, 50);
                        }

                        preset.CamIds = camIds;
                    }
                    else
                    {
                        //add
                        preset = new CameraContextualAction();
                        preset.PresetId = info.guid;
                        preset.Name = info.name;
                        preset.IconName = action.icon;
                        preset.Icon = GlobalImage.RecolorBitmapImage(GlobalImage.GetIcon(action.icon), System.Drawing.Color.White, System.Drawing.Color.Black, 50);
                        preset.CamIds = camIds;

                        // Initialized with the workspace before it is registered, then stored
                        // under the same guid that serves as its Id.
                        preset.Initialize(Global.Workspace);
                        _service.Register(preset);
                        _actions.Add(preset.PresetId, preset);
                    }
                }
            }
            // Priorities follow the alphabetical order of Name, e.g. names Zoom, Home, Patrol get
            // 2, 0, 1; only values that change are written.
            var lst = _actions.Values.OrderBy(x => x.Name).ToList();
            for (var i = 0; i < lst.Count; i++)
            {
                var act = lst[i];
                if (act.Priority != i)
                {
                    act.PriorityValue = i;
                }
            }
        }

    }
}
