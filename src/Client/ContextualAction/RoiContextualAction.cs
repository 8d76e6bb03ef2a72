/*
 * Offers show, hide and refresh commands for a camera's ROI overlay from map and tile menus. There
 * is one RoiContextualAction per RoiOperation, and the constructor fixes its Id, order, icon and
 * label. CanExecute resolves the camera and reads that camera's entry in RoiStatusCache. From that
 * entry it decides whether the command applies and which label to show, rewriting Name as it goes.
 * Execute resolves the camera again and hands the request to RoiStatusCache.
 */
using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace;
using Genetec.Sdk.Workspace.ContextualAction;
using Genetec.Sdk.Workspace.Pages.Contents;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Resources;
using System;
using ContextualActionBase = Genetec.Sdk.Workspace.ContextualAction.ContextualAction;

namespace SmartSearch.Plugin.Client.ContextualAction
{
    public enum RoiOperation
    {
        Hide,
        Show,
        Refresh,
    }
    internal class RoiContextualAction : ContextualActionBase
    {
        #region Fields

        /// <summary>
        /// Chosen once in the constructor; it selects the branch in every switch below.
        /// </summary>
        private readonly RoiOperation _actionType;
        private string _name;
        #endregion Fields

        #region Properties

        public override Guid Group => Global.RoiContextualActionGroupId;

        /// <summary>
        /// Set only in the constructor; an operation value outside the three cases leaves Id empty
        /// and Priority zero.
        /// </summary>
        public override Guid Id { get; }

        public override int Priority { get; }

        #endregion Properties

        public RoiContextualAction(RoiOperation actionType)
        {
            _actionType = actionType;

            // Menu order is Show 0, Hide 1, Refresh 2, which differs from the enum's declaration
            // order.
            switch (actionType)
            {
                case RoiOperation.Show:
                    {
                        Id = Global.RoiShowActionId;
                        Priority = 0;
                        setName(UIStrings.TileWidget.Tooltip.Show);
                        Icon = GlobalImage.OverlayBlack;
                        break;
                    }

                case RoiOperation.Hide:
                    {
                        Id = Global.RoiHideActionId;
                        Priority = 1;
                        setName(UIStrings.TileWidget.Tooltip.Hide);
                        Icon = GlobalImage.OverlayCheck;
                        break;
                    }
                case RoiOperation.Refresh:
                    {
                        Id = Global.RoiRefreshActionId;
                        Priority = 2;
                        setName(UIStrings.TileWidget.Tooltip.Refresh);
                        Icon = GlobalImage.RefreshBlack;
                        break;
                    }
            }
        }

        /// <summary>
        /// _name remembers the last label, so repeated CanExecute calls assign Name only when the
        /// text actually changes.
        /// </summary>
        private void setName(string name)
        {
            if (_name != name)
            {
                _name = name;
                Name = name;
            }
        }

        #region Public Methods

        public override bool CanExecute(ContextualActionContext context)
        {
            try
            {
                if(!TryResolveCamera(context, out var camId))
                {
                    return false;
                } 
                // resp stays null when the camera has no cache entry.
                RoiStatusCache.Entries.TryGetValue(camId,out var resp);

                // A command for the state already reached is hidden: Show when the status is Show,
                // Hide when the status is Hide. With no entry at all only Hide is hidden, so Show
                // and Refresh remain.
                if(resp != null)
                {
                    if(resp.status == Common.RoiStatus.Show && _actionType == RoiOperation.Show)
                    {
                        return false;
                    }
                    else if(resp.status == Common.RoiStatus.Hide && _actionType == RoiOperation.Hide)
                    {
                        return false;
                    }
                }
                else if(_actionType == RoiOperation.Hide)
                {
                    return false;
                }

                // operation is tested bit by bit, which relies on Hide, Show and Refresh being the
                // distinct values 1, 2 and 4. Example: status Show with operation Show|Refresh (6)
                // gives Show false, Hide named Showing and Refresh named Refreshing, both true.
                if (resp != null && resp.operation != RoiOperations.None)
                {
                    switch (_actionType)
                    {
                        case RoiOperation.Show:
                            if ((resp.operation & RoiOperations.Hide) > 0)
                            {
                                setName(UIStrings.TileWidget.Tooltip.Hiding); return true;
                            }
                            break;
                        case RoiOperation.Hide:
                            if ((resp.operation & RoiOperations.Show) > 0)
                            {
                                setName(UIStrings.TileWidget.Tooltip.Showing); return true;
                            }
                            break;
                        case RoiOperation.Refresh:
                            if ((resp.operation & RoiOperations.Refresh) > 0)
                            {
                                setName(UIStrings.TileWidget.Tooltip.Refreshing); return true;
                            }
                            break;
                    }


                }
                // With no matching pending bit the default label is restored, because an earlier
                // call may have left an in-progress label on this shared instance.
                switch (_actionType)
                {
                    case RoiOperation.Show:
                        setName(UIStrings.TileWidget.Tooltip.Show);
                        break;
                    case RoiOperation.Hide:
                        setName(UIStrings.TileWidget.Tooltip.Hide);
                        break;
                    case RoiOperation.Refresh:
                        setName(UIStrings.TileWidget.Tooltip.Refresh);
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, "RoiContextualAction.CanExecute failed: " + ex);
                return false;
            }
        }

        public override bool Execute(ContextualActionContext context)
        {
            try
            {
                if(!TryResolveCamera(context, out var camId))
                {
                    return false;
                }
                // The cache call's return value is not used, so true means only that the request
                // was handed over without throwing.
                switch (_actionType)
                {                    
                    case RoiOperation.Show:
                        RoiStatusCache.SetStatusAsync(camId, Common.RoiStatus.Show);
                        break;
                    case RoiOperation.Hide:
                        RoiStatusCache.SetStatusAsync(camId, Common.RoiStatus.Hide);
                        break;
                    case RoiOperation.Refresh:
                        RoiStatusCache.RefreshDataAsync(camId);
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, "RoiContextualAction.Execute failed: " + ex);
                return false;
            }
        }
        #endregion Public Methods

        /// <summary>
        /// Only map and tile contexts are handled; any other context returns false.
        /// </summary>
        private bool TryResolveCamera(ContextualActionContext context, out Guid camId)
        {
            camId = System.Guid.Empty;

            if (context is MapContextualActionContext mapContext)
            {
                return ValidateEntities("map", mapContext.SelectedEntities, out camId);
            }
            else if (context is TileContextualActionContext tileContext)
            {
                if (tileContext.State?.Content?.Current is EntityContent content)
                {
                    // Tiles in playback mode are excluded, so the commands apply only to video
                    // shown in other modes.
                    if (content is VideoContent video && video.VideoMode == Genetec.Sdk.VideoMode.Playback)
                    {
                        return false;
                    }
                    return ValidateEntity("tile", content.EntityId, out camId);                        
                }
            }
            return false;
        }
        /// <summary>
        /// Every selected entity must pass ValidateEntity; an empty selection gives false, and on
        /// success camId is the last entity's id.
        /// </summary>
        private bool ValidateEntities(string src, System.Collections.Generic.IList<Guid> selectedEntities, out Guid camId)
        {
            camId = System.Guid.Empty;
            var ok = false;
            foreach (var item in selectedEntities)
            {
                if (!ValidateEntity(src, item, out camId))
                {
                    return false;
                }
                ok = true;
            }
            return ok;
        }
        /// <summary>
        /// The entity must be a Camera whose Unit resolves to a VideoUnit from an accepted
        /// manufacturer, and Common.IsCameraInvalid must not flag it; camId is then the id passed
        /// in.
        /// </summary>
        private bool ValidateEntity(string src, Guid entityId, out Guid camId)
        {
            camId = System.Guid.Empty;            
            if (Workspace.Sdk.GetEntity(entityId) is Camera camera)
            {
                if (Workspace.Sdk.GetEntity(camera.Unit) is VideoUnit unit)
                {
                    if(!Global.IsManufacturerValid(unit.Manufacturer))
                    {
                        return false;
                    } 
                    if (Common.Common.IsCameraInvalid(Global.Workspace, camera, unit))
                    {

                        return false;
                    }
                    camId = entityId;
                    return true;
                }
            }
            return false;
        }
    }
}
