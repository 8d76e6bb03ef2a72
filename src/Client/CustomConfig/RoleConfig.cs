/*
 * Supplies a configuration page for Role entities that is shown only when the selected role's
 * SubType equals Global.SearchPluginId and the current user holds Global.PluginConfigPrivilegeId.
 * All real work is delegated to a single RoleConfigTabs view, built lazily and given this page as
 * its DataContext. The host's lifecycle calls (Initialize, Refresh, BeforeSave, Save, Activate,
 * Deactivate) each log, forward to that view, and catch and log any exception. The Entity setter
 * must run before Refresh for the view to receive a role.
 */
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace.Pages;
using Genetec.Sdk.Diagnostics.Logging.Core;

using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Resources;

namespace SmartSearch.Plugin.Client.CustomConfig
{
    /// <summary>
    /// This class inherits Genetec.Sdk.Workspace.Pages.ConfigPage
    /// </summary>
    class RoleConfig : ConfigPage
    {
        #region member

        /// <summary>
        /// Palette
        /// 在ConfigurationPage：Name會在此群組顯示
        /// (往往一個Plugin中有多個ConfigPage)
        /// </summary>
        protected override String Name =>
            SmartSearch.Plugin.Common.Resources.UIStrings.ConfigPage.RoleConfig.Name;

        /// <summary>
        /// Icon next to the config page name
        /// Icon影像
        /// </summary>
        protected override ImageSource Image => GlobalImage.ImgPluginCfg;

        /// <summary>
        /// Entity types the page is attached to
        /// 在Role的Page中
        /// </summary>
        protected override EntityType EntityType => EntityType.Role;

        /// <summary>
        /// Entity is tracked
        /// 讓Plugin能知道選中特定任務時類型為何
        /// </summary>
        protected override Guid Entity
        {
            set
            {
                // The as cast gives null when GetEntity returns null or an entity that is not a
                // Role, which sends control to the hidden branch.
                Role role = Workspace.Sdk.GetEntity(value) as Role;
                // 如果role不為空且類型屬於Plugin類型，view才顯示
                if (role != null &&
                    role.SubType == Global.SearchPluginId &&
                    Workspace.Sdk.SecurityManager.IsPrivilegeGranted(Global.PluginConfigPrivilegeId))
                {
                    // Only a role that passes all three checks is stored; Refresh later hands it
                    // to the view.
                    _role = role;
                    IsVisible = true;
                }
                else
                {
                    // Failing any one of the three conditions hides the page.
                    IsVisible = false;
                }
            }
        }

        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(RoleConfig));
        private Role _role;
        /// <summary>
        /// Null until EnsureViewInitialized first runs, then reused by every lifecycle call.
        /// </summary>
        private RoleConfigTabs _roleView;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public RoleConfig()
        {
            Priority = 3;
        }

        /// <summary>
        /// Mark the page Dirty or not
        /// </summary>
        public void MarkDirty()
        {
            IsDirty = true;
        }
        /// <summary>
        /// Public so the view, which receives this page as its DataContext, can reset and read the
        /// protected IsDirty flag.
        /// </summary>
        public void ClearDirty()
        {
            IsDirty = false;
        }
        public bool DirtyValue => IsDirty;

        /// <summary>
        /// Initialize the page
        /// </summary>
        protected override void Initialize()
        {
            try
            {
                GlobalLogger.Info(_logger, "Initialize");
                EnsureViewInitialized();
            }
            catch (Exception ex)
            {
                // Each override logs and swallows its exception, so a failure in the view does not
                // propagate out of the page.
                _logger.TraceError(ex, $"Initialize failed: {ex}");
            }
        }

        private void EnsureViewInitialized()
        {
            // This guard lets Initialize, Refresh, Save and Activate all call this method without
            // building a second view.
            if (_roleView != null)
                return;

            // Setting DataContext to this page exposes MarkDirty, ClearDirty and DirtyValue to the
            // view.
            _roleView = new RoleConfigTabs(Workspace.Sdk)
            {
                DataContext = this
            };
            // Assigning View is what places the tabs inside the host page.
            View = _roleView;
        }

        /// <summary>
        /// Refresh the page
        /// </summary>
        protected override void Refresh()
        {
            try
            {
                GlobalLogger.Info(_logger, "Refresh");
                EnsureViewInitialized();
                if (_roleView != null)
                {
                    // The role is pushed before Refresh so the view reloads from the current
                    // selection; it is null if no matching role has been set.
                    _roleView.Role = _role;
                    _roleView.Refresh();
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"Refresh failed: {ex}");
            }
        }

        /// <summary>
        /// Perform validation before saving
        /// if false: continue with the save operation
        /// if true: cancel save operation and back to view page
        /// </summary>
        /// <param name="beforeUnloading">all the view page will be unloaded</param>
        /// <param name="cancelSaveOperation"></param>
        protected override void BeforeSave(Boolean beforeUnloading, out Boolean cancelSaveOperation)
        {
            // Starts as false, so the save continues when there is no view or when the view's
            // BeforeSave throws before assigning.
            cancelSaveOperation = false;
            try
            {
                GlobalLogger.Info(_logger, $"BeforeSave beforeUnloading:{beforeUnloading}");
                if (_roleView != null)
                {
                    // A true result from the view cancels the save and keeps the user on the page.
                    cancelSaveOperation = _roleView.BeforeSave();
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"BeforeSave failed: {ex}");
            }
        }

        /// <summary>
        /// Save config to server
        /// </summary>
        protected override void Save()
        {
            try
            {
                GlobalLogger.Info(_logger, "Save");
                // The view is created here so that Save has a target even if no earlier call built
                // it.
                EnsureViewInitialized();
                if (_roleView != null)
                {
                    _roleView.Save();
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"Save failed: {ex}");
            }
        }

        /// <summary>
        /// Activate the view
        /// </summary>
        protected override void Activate()
        {
            try
            {
                GlobalLogger.Info(_logger, "Activate");
                EnsureViewInitialized();
                if (_roleView != null)
                {
                    _roleView.Activate(true);
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"Activate failed: {ex}");
            }
        }

        /// <summary>
        /// Deactivate the view
        /// </summary>
        protected override void Deactivate()
        {
            try
            {
                GlobalLogger.Info(_logger, "Deactivate");
                // Unlike the other handlers, this one creates no view, so a null view is simply
                // skipped.
                if (_roleView != null)
                {
                    _roleView.Activate(false);
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"Deactivate failed: {ex}");
            }
        }
    }
}
