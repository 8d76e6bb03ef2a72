namespace SmartSearch.Plugin.Client
{
    using System;
    using System.Windows.Media;
    using Genetec.Sdk;
    using Genetec.Sdk.Diagnostics.Logging.Core;
    using Genetec.Sdk.Entities;
    using Genetec.Sdk.Workspace.Pages;
    using Plugin.Common;
    using Plugin.Common.Resources;

    /// <summary>
    /// Config page of the maker's cameras that shows the camera's own web interface in a
    /// CameraWebView, signed in with the credentials the role keeps for the camera.
    /// </summary>
    class CameraWebPage : ConfigPage
    {
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(CameraWebPage));
        private CameraWebView _view;
        private Guid _cameraId;

        protected override string Name => UIStrings.ConfigPage.CameraWeb.Name;

        protected override ImageSource Image => GlobalImage.ImgCameraWeb;

        protected override EntityType EntityType => EntityType.Camera;

        /// <summary>
        /// The page shows only for a camera of the maker (one EntityMonitor keeps) and only with
        /// the camera-web privilege.
        /// </summary>
        protected override Guid Entity
        {
            set
            {
                if (Global.EntityMonitor?.GetValidCamera(value) != null &&
                    Workspace.Sdk.SecurityManager.IsPrivilegeGranted(Global.CameraWebPrivilegeId))
                {
                    _cameraId = value;
                    IsVisible = true;
                }
                else
                {
                    IsVisible = false;
                }
            }
        }

        protected override void Initialize()
        {
            try
            {
                GlobalLogger.Info(_logger, "Initialize");
                _view = new CameraWebView();
                View = _view;
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"Initialize failed: {ex}");
            }
        }

        /// <summary>
        /// Opens the web interface of the selected camera: its address from its unit, the user
        /// name and password from the camera status the role reported. An offline camera, or one
        /// without accepted credentials, gets the matching error instead.
        /// </summary>
        protected override void Refresh()
        {
            try
            {
                GlobalLogger.Info(_logger, $"Refresh camera:{_cameraId}");
                if (_view == null)
                {
                    return;
                }

                var camera = Workspace.Sdk.GetEntity(_cameraId) as Camera;
                var unit = camera == null ? null : Workspace.Sdk.GetEntity(camera.Unit) as VideoUnit;
                var status = Global.EntityMonitor?.GetCameraStatus(_cameraId);

                if (unit == null || !camera.IsOnline ||
                    status?.status == StatusValue.Offline || status?.status == StatusValue.Unreachable)
                {
                    _view.ShowError(UIStrings.ConfigPage.CameraWeb.Error.Offline);
                    return;
                }

                if (string.IsNullOrEmpty(status?.username) || string.IsNullOrEmpty(status.password) ||
                    status.status == StatusValue.AuthFailed)
                {
                    _view.ShowError(UIStrings.ConfigPage.CameraWeb.Error.NotRegistered);
                    return;
                }

                _view.Refresh(Common.GetNetAddr(unit), status.username, status.password, true);
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"Refresh failed: {ex}");
            }
        }
    }
}
