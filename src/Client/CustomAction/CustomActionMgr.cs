/*
 * Registers one workspace custom action type per configured action and keeps the set in step with
 * the dictionary passed to Update. Each CustomActionBuilder reports its ActionId as the custom
 * action type and builds a CustomActionControl carrying its current id, name and description.
 * CustomActionMgr owns the builders in _actions, keyed by the same guid. On each Update it
 * unregisters builders no longer listed, renames existing ones and registers new ones.
 */
using Genetec.Sdk.Workspace.Components.CustomAction;
using SmartSearch.Plugin.Common;
using System;
using System.Collections.Generic;
using CustomActionBuilderBase = Genetec.Sdk.Workspace.Components.CustomAction.CustomActionBuilder;

namespace SmartSearch.Plugin.Client.CustomAction
{
    internal class CustomActionBuilder : CustomActionBuilderBase
    {
        public Guid ActionId;
        public string ActionName
        {
            get;set;
        }
        public string ActionDescription
        {
            get; set;
        }
        /// <summary>
        /// Values are copied into each new view, so a rename made by Update reaches only views
        /// created afterwards. Any failure is logged and null is returned.
        /// </summary>
        public override CustomActionView CreateView()
        {
            try
            {
                var view = new CustomActionControl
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
        /// Distinguishes this builder's action type from the others; it is the configured action
        /// guid.
        /// </summary>
        public override Guid CustomActionType { get { return ActionId; } }
    }

        public class CustomActionMgr
    {
        #region Fields

        private Dictionary<Guid, CustomActionBuilder> _actions = new Dictionary<Guid, CustomActionBuilder>();
        #endregion Fields

        #region Public Methods

        public void Update(Dictionary<Guid, ActionDataInfo> dicAction)
        {
            GlobalLogger.Info(CustomActionControl._logger, "Update");
            //remove
            var lstDel = new List<CustomActionBuilder>();
            // Builders are collected before removal because the dictionary cannot change during
            // its enumeration; a builder stays while its ActionId is still a key of dicAction.
            foreach (var item in _actions)
            {
                var act = item.Value;
                if (!dicAction.ContainsKey(act.ActionId))
                {
                    lstDel.Add(act);
                }
            }
            foreach (var act in lstDel)
            {
                GlobalLogger.Info(CustomActionControl._logger, "del action " + act.Name);
                Global.Workspace.Components.Unregister(act);
                _actions.Remove(act.ActionId);
            }
            //add
            foreach (var kv in dicAction)
            {
                
                var gid = kv.Key;
                var info = kv.Value;
                
                // An existing builder is changed in place and is not registered again.
                if(_actions.TryGetValue(gid,out var act))
                {
                    //update
                    if (act.ActionName != info.name)
                    {
                        act.ActionName = info.name;
                    }
                    if (act.ActionDescription != info.desc)
                    {
                        act.ActionDescription = info.desc;
                    }
                }
                else
                {
                    //add
                    
                    GlobalLogger.Info(CustomActionControl._logger, "add action " + info.name);
                    act = new CustomActionBuilder();
                    act.ActionId = gid;
                    act.ActionName = info.name;
                    act.ActionDescription = info.desc;
                    // Initialized before Register, and ActionId is set to the dictionary key so
                    // the removal check above finds it on later calls.
                    act.Initialize(Global.Workspace);
                    Global.Workspace.Components.Register(act);
                    _actions.Add(gid, act);
                }
            }
        }

        #endregion Public Methods
    }
}
