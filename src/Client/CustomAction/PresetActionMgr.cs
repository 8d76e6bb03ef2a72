/*
 * Registers one workspace custom action type per preset and keeps them in step with the preset
 * dictionary passed to Update. Each PresetActionBuilder uses its ActionId, the preset guid, as the
 * custom action type and builds a PresetActionControl from its stored id, name and description.
 * PresetActionMgr keeps the builders in _actions by that guid. Each Update unregisters builders
 * whose preset is gone, renames existing ones and registers new ones.
 */
using Genetec.Sdk.Workspace.Components.CustomAction;
using SmartSearch.Plugin.Common;
using System;
using System.Collections.Generic;
using CustomActionBuilderBase = Genetec.Sdk.Workspace.Components.CustomAction.CustomActionBuilder;

namespace SmartSearch.Plugin.Client.CustomAction
{
    internal class PresetActionBuilder : CustomActionBuilderBase
    {
        public Guid ActionId;
        public string ActionName
        {
            get; set;
        }
        public string ActionDescription
        {
            get; set;
        }
        /// <summary>
        /// Copies the current values into a new view; any failure is logged and yields null.
        /// </summary>
        public override CustomActionView CreateView()
        {
            try
            {
                var view = new PresetActionControl
                {
                    ActionId = ActionId,
                    ActionName = ActionName,
                    ActionDescription = ActionDescription,
                };
                view.Initialize(Workspace);

                return view;
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, "CreateView failed: " + ex);
                return null;
            }
        }
        /// <summary>
        /// Accepts every context.
        /// </summary>
        public override bool IsSupported(CustomActionContext context)
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, "IsSupported failed: " + ex);
                return false;
            }
        }
        /// <summary>
        /// The preset guid doubles as the custom action type.
        /// </summary>
        public override Guid CustomActionType { get { return ActionId; } }
    }

    public class PresetActionMgr
    {
        #region Fields

        private Dictionary<Guid, PresetActionBuilder> _actions = new Dictionary<Guid, PresetActionBuilder>();
        #endregion Fields

        #region Public Methods

        public void Update(Dictionary<Guid, PresetDataInfo> dicPreset)
        {
            GlobalLogger.Info( PresetActionControl._logger, "Update");
            //remove
            var lstDel = new List<PresetActionBuilder>();
            // Collected first because _actions cannot change while it is being enumerated.
            foreach (var item in _actions)
            {
                var act = item.Value;
                if (!dicPreset.ContainsKey(act.ActionId))
                {
                    lstDel.Add(act);
                }
            }
            foreach (var act in lstDel)
            {
                GlobalLogger.Info(CustomActionControl._logger, "del preset " + act.Name);
                Global.Workspace.Components.Unregister(act);
                _actions.Remove(act.ActionId);
            }
            //add
            foreach (var kv in dicPreset)
            {

                var gid = kv.Key;
                var info = kv.Value;

                // Only the name is kept in sync; Update never assigns ActionDescription, so
                // builders created here pass null to their views.
                if (_actions.TryGetValue(gid, out var act))
                {
                    //update
                    if (act.ActionName != info.name)
                    {
                        act.ActionName = info.name;
                    }
                }
                else
                {
                    //add

                    GlobalLogger.Info(PresetActionControl._logger, "add preset " + info.name);
                    act = new PresetActionBuilder();
                    act.ActionId = gid;
                    act.ActionName = info.name;
                    // Initialized before Register; ActionId equals the dictionary key, so later
                    // removal checks find it.
                    act.Initialize(Global.Workspace);
                    Global.Workspace.Components.Register(act);
                    _actions.Add(gid, act);
                }
            }
        }

        #endregion Public Methods
    }
}
