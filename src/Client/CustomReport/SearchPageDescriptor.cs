/*
 * Describes the search page to the workspace (identity, manufacturer-based name and text,
 * category, icons, offline use) and decides whether the current user may open it by checking one
 * privilege.
 */
using Genetec.Sdk.Workspace.Pages;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Resources;
using System;
using System.Windows.Media;

namespace SmartSearch.Plugin.Client.CustomReport
{
    public class SearchPageDescriptor : PageDescriptor
    {
        #region Properties

        /// <summary>
        /// Initialized once per descriptor instance, unlike Name and Description, which are
        /// re-formatted on every read.
        /// </summary>
        public override Guid Type { get; } = Global.SearchReportId;

        public override string Name => string.Format(UIStrings.SearchPage.NameFormat, Global.ManufacturerName);

        public override string Description => string.Format(UIStrings.SearchPage.DescriptionFormat, Global.ManufacturerName);

        public override Guid CategoryId { get; } = Guid.Parse("{789E8929-5211-47bc-B834-2F27513D332C}");

        public override TaskIconColor IconColor => TaskIconColor.White;

        public override ImageSource Icon { get; } = GlobalImage.ImgSearch;

        /// <summary>
        /// The file name is built from the manufacturer name and loaded once, when the descriptor
        /// is constructed.
        /// </summary>
        public override ImageSource Thumbnail { get; } = GlobalImage.LoadBitmapImage($"Images/{Global.ManufacturerName}_smart_search_256.png", 0, 0);

        public override bool AllowOfflineExecution => true;
        #endregion
        public override bool HasPrivilege()
        {
            try
            {
                bool granted = Global.Workspace.Sdk.SecurityManager.IsPrivilegeGranted(Global.SearchPagePrivilegeId);
                StaticLogger.Info($"{Global.ManufacturerName} Smart Search Privilege granted={granted}");
                return granted;
            }
            catch (Exception ex)
            {
                // Any exception during the check denies access rather than allowing it, and the
                // full exception is logged.
                StaticLogger.TraceError(ex, $"HasPrivilege failed: {ex}");
                return false;
            }
        }
    }
}
