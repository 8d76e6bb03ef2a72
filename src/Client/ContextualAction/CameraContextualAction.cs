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
    /// <summary>
    /// One right-click entry per preset, offered only on cameras listed in CamIds.
    /// </summary>
    internal class CameraContextualAction : ContextualActionBase
    {

        public Guid PresetId;
        public int PriorityValue;
        public string IconName;
        public override Guid Group => Global.CameraContextualActionGroupId;

        public override Guid Id => PresetId;

        public override int Priority => PriorityValue;

        public HashSet<Guid> CamIds
        {
            get => _camIds;
            // A null assignment becomes an empty set, so lookups never see null and the entry
            // simply matches no camera.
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

                Global.EntityMonitor.ExecPreset(PresetId, camId);

                return true;
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, "Execute failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Browser and map selections are checked entity by entity; a tile matches only when its
        /// current content is a listed camera.
        /// </summary>
        private bool TryResolveCamera(ContextualActionContext context, out Guid camId)
        {
            camId = System.Guid.Empty;
            var camIds = _camIds; //HashSet<Guid>
            if (context is EntityBrowserContextualActionContext ctx1)
            {
                return ValidteEntities("browser", ctx1.SelectedEntities, camIds, out camId);
            }
            else if (context is MapContextualActionContext ctx2)
            {
                return ValidteEntities("map", ctx2.SelectedEntities, camIds, out camId);
            }
            else if (context is TileContextualActionContext ctx3 && ctx3.State?.Content != null)
            {
                if (ctx3.State.Content.Current is EntityContent content && camIds.Contains(content.EntityId))
                {
                    camId = content.EntityId;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Every selected entity must pass, and an empty selection fails. With several, camId ends
        /// as the last one's camera.
        /// </summary>
        private bool ValidteEntities(string src, IList<Guid> SelectedEntities, HashSet<Guid> camIds, out Guid camId)
        {
            camId = System.Guid.Empty;
            var Ok = false;
            foreach (var item in SelectedEntities)
            {
                var entity = Workspace.Sdk.GetEntity(item);
                if (!ValidateEntity(src, entity, camIds, out camId))
                {
                    return false;
                }
                Ok = true;
            }
            return Ok;
        }
        private bool ValidateEntity(string src, Entity entity, HashSet<Guid> camIds, out Guid camId) 
        {
            camId = System.Guid.Empty;
            
            if (entity is VideoUnit unit)
            {
                // Guid.Empty from FirstOrDefault means no camera of the unit is in the set.
                var comId = unit.Cameras.FirstOrDefault(x => camIds.Contains(x));
                if(comId != System.Guid.Empty)
                {
                    camId = comId; 
                    return true;
                }               
                return false;
            }
            else if (entity is Camera camera && camIds.Contains(camera.Guid))
            {
                camId = camera.Guid;
                return true;
            }
            return false;
        }
    }
}
