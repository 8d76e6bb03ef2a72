/*
 * Menu group that holds the camera preset actions; its Id matches the Group of
 * CameraContextualAction, and its name and icon are built once in the constructor from the
 * manufacturer name and image.
 */
using Genetec.Sdk.Workspace.ContextualAction;
using SmartSearch.Plugin.Common.Resources;
using System;
using ContextualActionGroupBase = Genetec.Sdk.Workspace.ContextualAction.ContextualActionGroup;

namespace SmartSearch.Plugin.Client.ContextualAction
{
    internal class CameraContextualActionGroup : ContextualActionGroupBase
    {
        public override Guid Id => Global.CameraContextualActionGroupId;
        public override int Priority => Global.CameraContextualActionGroupPriority;

        public CameraContextualActionGroup()
        {
            Name = string.Format(UIStrings.ContextualAction.NameFormat, Global.ManufacturerName);
            Icon = GlobalImage.TransformedImage(GlobalImage.ImgManufacturer);
        }
    }
}
