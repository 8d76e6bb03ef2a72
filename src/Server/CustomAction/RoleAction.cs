/*
 * Handles actions raised by the server engine and turns custom ones into a run of a configured
 * action on a list of cameras. After OnPluginLoaded subscribes to ActionReceived, every action
 * reaches OnActionReceived, and anything that is not a custom action is only logged. A custom
 * action's type id is looked up first as an action, then as a preset that names an action plus
 * extra cameras. Cameras from the JSON payload and from the preset are merged, deduplicated and
 * handed to the executor held by RoleRequest.
 */
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Events;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Request;
using SmartSearch.Plugin.Server.CustomRequst;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SmartSearch.Plugin.Server.CustomAction
{
    // Payload: applySource = true -> include the triggering camera; cams = "id1;id2" -> additional cameras.
    internal class RoleAction
    {
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(RoleAction));
        /// <summary>
        /// Both handlers are supplied by the caller; OnActionReceived dereferences _roleRequest and
        /// its ActionData, PresetData, CameraAuth and ActionExecutor members.
        /// </summary>
        private readonly IEngine _engine;
        private readonly RoleRequest _roleRequest;
        /// <summary>
        /// The constructor does not subscribe. OnPluginLoaded must be called exactly once, since
        /// each call adds another handler and each action would then run once per handler.
        /// </summary>
        public RoleAction(IEngine engine, RoleRequest roleRequest)
        {
            _engine = engine;
            _roleRequest = roleRequest;
        }
        public void OnPluginLoaded()
        {
            GlobalLogger.Info(_logger, "OnPluginLoaded");
            _engine.ActionReceived += OnActionReceived;
        }
        public void OnPluginStart()
        {
            GlobalLogger.Info(_logger, "OnPluginStart");
        }
        private void OnActionReceived(object sender, ActionReceivedEventArgs e)
        {
            // An action run by hand or by a schedule has no source event, and then no source
            // entity.
            Event srcEvent = e.Action.SourceEvent;
            Entity srcEntity = srcEvent == null ? null : _engine.GetEntity(srcEvent.SourceEntity);
            try
            {
                if (e.ActionType != Genetec.Sdk.ActionType.CustomAction || !(e.Action is Genetec.Sdk.Actions.CustomAction.CustomAction action))
                {
                    GlobalLogger.Info(_logger, $"OnActionReceived {e.ActionType}: {e.Action.ActionName} for EntityName: {srcEntity?.Name} EntityType:{srcEntity?.EntityType} with EventName:{srcEvent?.EventName} EventType:{srcEvent?.Type}");
                    return;
                }
                Guid actionId = action.CustomActionType;
                // Payload cameras are parsed before the lookup, so they come first and any preset
                // cameras are appended after them.
                List<Guid> camIds = ParsePayload(action.Payload, srcEntity).ToList();
                ActionDataInfo actionData = _roleRequest.ActionData.Get(actionId);
                // If the id is not an action, it may be a preset. The preset's actionId must
                // itself resolve to an action, otherwise nothing runs.
                if (actionData == null)
                {
                    PresetDataInfo presetData = _roleRequest.PresetData.Get(actionId);
                    if (presetData != null)
                    {
                        actionData = _roleRequest.ActionData.Get(presetData.actionId);
                        if (actionData == null)
                        {
                            GlobalLogger.Info(_logger, $"OnActionReceived action invalid actionId:{actionId} payload:{action.Payload} for EntityName: {srcEntity?.Name} EntityType:{srcEntity?.EntityType} with EventName:{srcEvent?.EventName} EventType:{srcEvent?.Type}");
                            return;
                        }
                        camIds.AddRange(ParseCameraIds(presetData.cams));
                    }
                    else
                    {
                        GlobalLogger.Info(_logger, $"OnActionReceived action not found actionId:{actionId} payload:{action.Payload} for EntityName: {srcEntity?.Name} EntityType:{srcEntity?.EntityType} with EventName:{srcEvent?.EventName} EventType:{srcEvent?.Type}");
                        return;
                    }
                }
                // A payload that is empty or unparsable, or whose ids are all invalid, yields zero
                // cameras and ends here unless a preset supplied some.
                if (camIds.Count == 0)
                {
                    GlobalLogger.Info(_logger, $"OnActionReceived no camera resolved actionId:{actionId} payload:{action.Payload} for EntityName: {srcEntity?.Name} EntityType:{srcEntity?.EntityType} with EventName:{srcEvent?.EventName} EventType:{srcEvent?.Type}");
                    return;
                }
                // Distinct keeps the first occurrence of each id in order. Payload cams "A;B" plus
                // preset cams "B;C" become A, B, C, with the source camera first when it was
                // added.
                camIds = camIds.Distinct().ToList();
                GlobalLogger.Info(_logger, $"OnActionReceived execute actionId:{actionId} actionName:{actionData.name} cams:{string.Join(";", camIds)} for EntityName: {srcEntity?.Name} EntityType:{srcEntity?.EntityType} with EventName:{srcEvent?.EventName} EventType:{srcEvent?.Type}");
                _roleRequest.ActionExecutor.ExecuteAsync(actionData, camIds);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and stop here, so they do not propagate back into the
                // engine's event dispatch.
                _logger.TraceError(ex, $"OnActionReceived failed: {ex.Message}");
            }
        }
        private List<Guid> ParsePayload(string payload, Entity srcEntity)
        {
            List<Guid> camIds = new List<Guid>();
            if (string.IsNullOrWhiteSpace(payload)) return camIds;
            try
            {
                ActionPayload p = JsonMessage<ActionPayload>.Deserialize(Encoding.UTF8.GetBytes(payload));
                if (p != null)
                {
                    // The source camera is added only when the action came from an event and
                    // CameraAuth holds a state for that camera's Guid.
                    if (p.applySource && srcEntity != null && _roleRequest.CameraAuth.GetState(srcEntity.Guid) != null)
                    {
                        camIds.Add(srcEntity.Guid);
                    }
                    camIds.AddRange(ParseCameraIds(p.cams));
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"ParsePayload failed: {ex.Message}");
            }
            return camIds;
        }
        private static IEnumerable<Guid> ParseCameraIds(string cams)
        {
            // Ids are split on ';' and trimmed, and any id that fails to parse, or parses to
            // Guid.Empty, is dropped. " id1 ;;bad;" yields just id1's Guid. The sequence is lazy
            // and is evaluated by AddRange.
            return (cams ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                         .Select(id => Guid.TryParse(id.Trim(), out Guid guid) ? guid : Guid.Empty)
                                         .Where(id => id != Guid.Empty);
        }
    }
}
