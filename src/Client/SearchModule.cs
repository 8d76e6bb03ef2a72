/*
 * Sets up the plugin when the client loads it. Load changes process-wide HTTPS settings, stores
 * the workspace and shared managers in the Global statics, and registers privileges. It then
 * registers the search page, tile widget or configuration pages according to the application type,
 * and finally the contextual actions. Unload takes back the certificate callback, disposes the
 * entity monitor and stops the ROI status cache. Everything in Load sits in one try block, so an
 * exception part-way leaves the earlier steps in effect and skips the rest, with only a log entry.
 */
namespace SmartSearch.Plugin.Client
{
    using System;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using Genetec.Sdk;
    using Genetec.Sdk.Workspace.Components;
    using Genetec.Sdk.Workspace.ContextualAction;
    using Genetec.Sdk.Workspace.Modules;
    using Genetec.Sdk.Workspace.Services;
    using Genetec.Sdk.Workspace.Tasks;
    using Plugin.Common;
    using Plugin.Common.Resources;
    using Client.ContextualAction;
    using CustomConfig;
    using CustomReport;

    /// <summary>
    /// Entry point — registers the privileges & its pages.
    /// </summary>
	public class SearchModule : Module
	{
        // Custom per-camera-icon contextual action group.
        private CameraContextualActionGroup _cameraActionGroup;

        // ROI (Detection Zone) custom-command menu; these fields stay null outside the Monitoring app.
        private RoiContextualActionGroup _roiActionGroup;
        private RoiContextualAction _roiShowAction;
        private RoiContextualAction _roiHideAction;
        private RoiContextualAction _roiRefreshAction;

        // Added to the process-wide certificate check on Load and taken off again on Unload.
        private static readonly RemoteCertificateValidationCallback s_acceptCertificate = (s, cert, chain, sslPolicyErrors) => true;

        /// <summary>
        /// Steps run in a fixed order: shared state first, then privileges, then per-application
        /// registrations. Every component is initialized with the workspace before it is registered
        /// with its service.
        /// </summary>
        public override void Load()
        {
            try
            {
                Common.LogBuildInfo();

                // 防止ssl出错
                ServicePointManager.ServerCertificateValidationCallback += s_acceptCertificate;
                // Opt in to the newer TLS protocols explicitly.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // Stored in the Global static before any manager, page or action below is
                // constructed.
                Global.Workspace = this.Workspace;
			    GlobalImage.Load(this.Workspace.ApplicationType);

                Global.ActionMgr = new CustomAction.CustomActionMgr();
                Global.PresetMgr = new CustomAction.PresetActionMgr();

                // Kept in a Global static; Unload disposes it and resets the field to null.
                Global.EntityMonitor = new EntityMonitor(this.Workspace.Sdk, true);

                // Read once here; the value only decides whether the tile widget is registered in
                // the Monitoring app.
                bool tileShow = EntityMonitor.ReadTileShow();

                // Runs after GlobalImage.Load, whose images the privilege registrations pass as
                // icons.
                CreateCustomPrivileges();

                // Only Monitoring gets the search page task and Config gets the configuration
                // pages; any other application type gets neither, only privileges and contextual
                // actions.
                if (this.Workspace.ApplicationType == ApplicationType.Monitoring)
                {
                    CreatePageTask<SearchPage> pageTask = new CreatePageTask<SearchPage>();
                    pageTask.Initialize(this.Workspace);

                    this.Workspace.Tasks.Register(pageTask);

                    // Register the widget only when tile show is enabled.
                    if (tileShow)
                    {
                        Component torvonixTileWidgetBuilder = new CustomWidget.TorvonixTileWidgetBuilder();
                        torvonixTileWidgetBuilder.Initialize(this.Workspace);
                        this.Workspace.Components.Register(torvonixTileWidgetBuilder);
                    }
                }

                if (this.Workspace.ApplicationType == ApplicationType.Config)
                {
                    // If the service is not available, neither configuration page is registered
                    // and nothing is logged.
                    var service = this.Workspace?.Services.Get<IConfigurationService>();

                    if (service != null)
                    {
                        RoleConfig roleConfig = new RoleConfig();
                        roleConfig.Initialize(this.Workspace);
                        service.Register(roleConfig);

                        CameraWebPage cameraConfig = new CameraWebPage();
                        cameraConfig.Initialize(this.Workspace);
                        service.Register(cameraConfig);
                    }
                }

                // When this service is missing, no contextual action group is registered and
                // Global.ContextualActionMgr is left as it was.
                var actionService = this.Workspace.Services.Get<IContextualActionsService>();
                if (actionService != null)
                {
                    // Register the camera-specific group on every app —
                    // it contributes the per-icon custom action.
                    this._cameraActionGroup = new CameraContextualActionGroup();
                    this._cameraActionGroup.Initialize(this.Workspace);
                    actionService.Register(this._cameraActionGroup);

                    Global.ContextualActionMgr = new CameraContextualActionMgr(actionService);

                    // ROI (Detection Zone) custom-command menu — Monitoring app only, together with its status cache.
                    if (this.Workspace.ApplicationType == ApplicationType.Monitoring)
                    {
                        // Started only in the Monitoring app when the action service exists, yet
                        // Unload calls Stop in every case.
                        RoiStatusCache.Start();

                        this._roiActionGroup = new RoiContextualActionGroup();
                        this._roiActionGroup.Initialize(this.Workspace);
                        actionService.Register(this._roiActionGroup);

                        // The three ROI commands share one class and differ only in the
                        // RoiOperation they are built with.
                        this._roiShowAction = new RoiContextualAction(RoiOperation.Show);
                        this._roiShowAction.Initialize(this.Workspace);
                        actionService.Register(this._roiShowAction);

                        this._roiHideAction = new RoiContextualAction(RoiOperation.Hide);
                        this._roiHideAction.Initialize(this.Workspace);
                        actionService.Register(this._roiHideAction);

                        this._roiRefreshAction = new RoiContextualAction(RoiOperation.Refresh);
                        this._roiRefreshAction.Initialize(this.Workspace);
                        actionService.Register(this._roiRefreshAction);
                    }
                }
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, $"Load failed: {ex}");
            }
        }

        /// <summary>
        /// Registered tasks, components and actions are not taken off here; only the callback, the
        /// entity monitor and the ROI cache are undone.
        /// </summary>
        public override void Unload()
        {
            try
            {
                // The same static delegate instance added in Load is removed, so the subtraction
                // takes back exactly that handler.
                ServicePointManager.ServerCertificateValidationCallback -= s_acceptCertificate;

                // The check covers a Load that failed before the monitor was created, and a second
                // Unload after the field was reset.
                if (Global.EntityMonitor != null)
                {
                    Global.EntityMonitor.Dispose();
                    Global.EntityMonitor = null;
                }

                // An exception from Dispose above skips this call, because both steps share the
                // try block.
                RoiStatusCache.Stop();
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, $"Unload failed: {ex}");
            }
        }

        /// <summary>
        /// Registers one privilege group and three members: the search page and two functions. The
        /// members are parented to Global.PrivilegeGroupId and ordered within it by priorities 1 to
        /// 3. The group itself is parented to the fixed GUID passed last.
        /// </summary>
        private void CreateCustomPrivileges()
        {
            this.Workspace.Sdk.SecurityManager.RegisterPrivileges(new[]
            {
                new Genetec.Sdk.Privileges.PrivilegeRegistration(Global.PrivilegeGroupId,
                    PrivilegeType.Group,
                    Global.SearchPluginName,
                    string.Format(UIStrings.Privileges.Plugin.DetailsFormat, Global.ManufacturerName),
                    Global.PrivilegeGroupPriority,
                    GlobalImage.ImgManufacturer,
                    Guid.Parse("38ACC600-4A32-44ff-8DF5-0797D888930B")),

                new Genetec.Sdk.Privileges.PrivilegeRegistration(Global.SearchPagePrivilegeId,
                    PrivilegeType.Page,
                    UIStrings.Privileges.SearchPage.Description,
                    string.Format(UIStrings.Privileges.SearchPage.DetailsFormat, Global.ManufacturerName),
                    1,
                    GlobalImage.ImgSearch,
                    Global.PrivilegeGroupId),

                new Genetec.Sdk.Privileges.PrivilegeRegistration(Global.PluginConfigPrivilegeId,
                    PrivilegeType.Function,
                    UIStrings.Privileges.PluginConfig.Description,
                    string.Format(UIStrings.Privileges.PluginConfig.DetailsFormat, Global.ManufacturerName),
                    2,
                    GlobalImage.ImgPluginCfg,
                    Global.PrivilegeGroupId),

                new Genetec.Sdk.Privileges.PrivilegeRegistration(Global.CameraWebPrivilegeId,
                    PrivilegeType.Function,
                    UIStrings.Privileges.CameraWeb.Description,
                    UIStrings.Privileges.CameraWeb.Details,
                    3,
                    GlobalImage.ImgCameraWeb,
                    Global.PrivilegeGroupId)
            });
        }
    }
}
