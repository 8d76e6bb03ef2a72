/*
 * Runs a camera preset from a right-click menu on a camera selected in the entity browser, on a
 * map or in a tile. The manager creates one instance per preset and fills PresetId, PriorityValue
 * and CamIds. CanExecute and Execute both go through TryResolveCamera, which checks the selection
 * against CamIds. Execute then passes the preset and the camera it found to
 * Global.EntityMonitor.ExecPreset. Exceptions in either entry point are logged and reported as
 * false.
 */
using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace;
using Genetec.Sdk.Workspace.ContextualAction;
using Genetec.Sdk.Workspace.Pages.Contents;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using ContextualActionBase = Genetec.Sdk.Workspace.ContextualAction.ContextualAction;

namespace SmartSearch.Plugin.Client.ContextualAction
{
    internal class CameraContextualAction : ContextualActionBase
    {

        /// <summary>
        /// Also serves as the action Id, so each preset yields one distinct action.
        /// </summary>
        public Guid PresetId;
        /// <summary>
        /// Backing value for Priority; the manager rewrites it after sorting the actions by name.
        /// </summary>
        public int PriorityValue;
        public string IconName;
        public override Guid Group => Global.CameraContextualActionGroupId;

        public override Guid Id => PresetId;

        public override int Priority => PriorityValue;

        /// <summary>
        /// The setter turns null into an empty set, so _camIds is never null and lookups need no
        /// null check; with an empty set every resolve fails.
        /// </summary>
        public HashSet<Guid> CamIds
        {
            get => _camIds;
            set => _camIds = value ?? new HashSet<System.Guid>();
        }
        private HashSet<System.Guid> _camIds = new HashSet<System.Guid>();
        public override bool CanExecute(ContextualActionContext context)
        {
            try
            {                
                return TryResolveCamera(context, out _);
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, "CanExecute failed: " + ex);
                return false;
            }
        }

        public override bool Execute(ContextualActionContext context)
        {
            try
            {
                if (!TryResolveCamera(context, out var camId))
                {
                    return false;
                }

                // The preset runs on the resolved camera, and Execute reports true once this call
                // returns without throwing.
                Global.EntityMonitor.ExecPreset(PresetId, camId);

                return true;
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, "Execute failed: " + ex);
                return false;
            }
        }

        private bool TryResolveCamera(ContextualActionContext context, out Guid camId)
        {
            camId = System.Guid.Empty;
            // The field is read once so every check in this call uses the same set, even if CamIds
            // is replaced meanwhile.
            var camIds = _camIds; //HashSet<Guid>
            if (context is EntityBrowserContextualActionContext browserContext)
            {
                return ValidateEntities("browser", browserContext.SelectedEntities, camIds, out camId);
            }
            else if (context is MapContextualActionContext mapContext)
            {
                return ValidateEntities("map", mapContext.SelectedEntities, camIds, out camId);
            }
            else if (context is TileContextualActionContext tileContext && tileContext.State?.Content != null)
            {
                // A tile passes only if it shows entity content whose EntityId is itself in the
                // set; video units are not expanded on this path.
                if (tileContext.State.Content.Current is EntityContent content && camIds.Contains(content.EntityId))
                {
                    camId = content.EntityId;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Every selected entity must resolve, otherwise the result is false; an empty selection is
        /// also false because ok is never set. On success camId holds the camera of the last
        /// entity, e.g. selection [unit U, camera C] with both valid gives C.
        /// </summary>
        private bool ValidateEntities(string src, IList<Guid> selectedEntities, HashSet<Guid> camIds, out Guid camId)
        {
            camId = System.Guid.Empty;
            var ok = false;
            foreach (var item in selectedEntities)
            {
                var entity = Workspace.Sdk.GetEntity(item);
                if (!ValidateEntity(src, entity, camIds, out camId))
                {
                    return false;
                }
                ok = true;
            }
            return ok;
        }
        private bool ValidateEntity(string src, Entity entity, HashSet<Guid> camIds, out Guid camId) 
        {
            camId = System.Guid.Empty;
            
            if (entity is VideoUnit unit)
            {
                // FirstOrDefault yields Guid.Empty when none of the unit's cameras is in the set,
                // and the next check treats that as no match. Example: unit cameras [A, B] with
                // set {B} gives B.
                var unitCamId = unit.Cameras.FirstOrDefault(x => camIds.Contains(x));
                if(unitCamId != System.Guid.Empty)
                {
                    camId = unitCamId; 
                    return true;
                }               
                return false;
            }
            else if (entity is Camera camera && camIds.Contains(camera.Guid))
            {
                camId = camera.Guid;
                return true;
            }
            // Reached for any other entity type, a null lookup result, or a camera that is not in
            // the set.
            return false;
        }
    }
}
