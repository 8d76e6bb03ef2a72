/*
 * Menu group for the ROI commands; its Id matches the Group of RoiContextualAction. The
 * constructor formats the group-name text with the manufacturer name and sets the manufacturer
 * icon.
 */
using Genetec.Sdk.Workspace.ContextualAction;
using SmartSearch.Plugin.Common.Resources;
using System;
using ContextualActionGroupBase = Genetec.Sdk.Workspace.ContextualAction.ContextualActionGroup;

namespace SmartSearch.Plugin.Client.ContextualAction
{
    internal class RoiContextualActionGroup : ContextualActionGroupBase
    {
        #region Properties
        public override Guid Id => Global.RoiContextualActionGroupId;
        public override int Priority => Global.RoiContextualActionGroupPriority;
        #endregion Properties

        public RoiContextualActionGroup()
        {
            Name = string.Format(UIStrings.TileWidget.GroupName, Global.ManufacturerName);
            Icon = GlobalImage.TransformedImage(GlobalImage.ImgManufacturer);
        }

    }
}
