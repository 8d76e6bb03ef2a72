using Genetec.Sdk;
using Genetec.Sdk.Workspace.Pages.Contents;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Resources;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace SmartSearch.Plugin.Client.CustomWidget
{
    /// <summary>
    /// CustomWidgetView.xaml 的交互逻辑
    /// </summary>
    public partial class CameraTileWidgetView : UserControl
    {
        /// <summary>
        /// Id of the camera whose cached ROI entry this view shows; an empty Guid until
        /// UpdateCameraId is first called.
        /// </summary>
        private Guid _camId;
        /// <summary>
        /// Last status drawn, so the overlay button can flip it: Show goes to Hide, and anything
        /// else goes to Show.
        /// </summary>
        private RoiStatus _overlayStatus;

        /// <summary>
        /// Reference to the VideoContent currently displayed in the tile widget's tile,
        /// used to detect when the tile switches between live video and playback
        /// (see <see cref="VideoContent.VideoMode"/> and <see cref="VideoMode.Playback"/>).
        /// </summary>
        private VideoContent _videoContent;

        /// <summary>
        /// Cached version of VideoContent.VideoMode, used to skip applying the overlay UI on every
        /// <see cref="VideoMode"/>-change event when the mode is the same as the last one applied.
        /// </summary>
        private VideoMode? _lastVideoMode;

        /// <summary>
        /// Runs on the Background priority every second as a fallback to the VideoMode change
        /// notification. It is started only while loaded with a VideoContent attached, and stopped
        /// on unload.
        /// </summary>
        private readonly DispatcherTimer _videoModeTimer;

        /// <summary>
        /// Contructor
        /// </summary>
        public CameraTileWidgetView()
        {
            InitializeComponent();

            // Update overlay icon when status is changed.
            RoiStatusCache.StatusChanged += OnStatusChanged;

            // Guard the periodic VideoMode poll so it only runs while this
            // view is actually loaded on screen.
            _videoModeTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            _videoModeTimer.Tick += OnVideoModeTick;

            // Loaded and Unloaded can fire more than once as the tile enters and leaves the visual
            // tree, so both handlers undo their own work and are safe to repeat.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Apply the overlay state currently cached for this camera (if any) and, if a
        /// <see cref="VideoContent"/> is attached, start polling VideoMode.
        /// </summary>
        /// <param name="sender">sender object.</param>
        /// <param name="e">Event arguments.</param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Status changes raised before the view was in the visual tree were missed,
            // so re-subscribe and draw the cached state.
            RoiStatusCache.StatusChanged -= OnStatusChanged;
            // Removing before adding keeps exactly one subscription even when Loaded fires again
            // without Unloaded in between.
            RoiStatusCache.StatusChanged += OnStatusChanged;
            // 直接取快取，不再打網路。
            if (RoiStatusCache.Entries.TryGetValue(_camId, out var cachedData))
            {
                ApplyOverlayStatus(cachedData.status, cachedData.operation);
            }


            // A view with no VideoContent has no mode to poll, so the timer stays off. The mode
            // handler taken off on unload is put back, once.
            if (_videoContent != null)
            {
                s_videoModeDescriptor?.RemoveValueChanged(_videoContent, OnVideoModeChanged);
                s_videoModeDescriptor?.AddValueChanged(_videoContent, OnVideoModeChanged);
                _videoModeTimer.Start();
            }
        }

        /// <summary>
        /// Re-attach the ROI watcher for a different camera and update the displayed status.
        /// </summary>
        /// <param name="camId">New camera unique Id.</param>
        /// <param name="videoContent">New video content associated with the camera.</param>
        public void UpdateCameraId(Guid camId, VideoContent videoContent)
        {
            _camId = camId;
            // Clearing the cached mode makes the ApplyForVideoMode call below redraw for the new
            // camera even when the mode has not changed.
            _lastVideoMode = null;

            // The change handler is moved only when the content instance really changes, so
            // passing the same content twice never adds a second handler.
            if (!ReferenceEquals(_videoContent, videoContent))
            {
                DetachVideoContent();
                _videoContent = videoContent;
                if (_videoContent != null)
                {
                    s_videoModeDescriptor?.AddValueChanged(_videoContent, OnVideoModeChanged);
                }
            }

            // This runs before the timer decision so the widget is shown or hidden at once, not
            // one tick later.
            ApplyForVideoMode();

            // The timer only runs while the view is in the tree; otherwise OnLoaded starts it
            // later.
            if (_videoContent != null && IsLoaded)
            {
                _videoModeTimer.Start();
            }
            else
            {
                _videoModeTimer.Stop();
            }
        }

        /// <summary>
        /// Hide camera for event and alarm tabs
        /// </summary>
        public void HideCamera()
        {
            Visibility = Visibility.Hidden;
        }

        private void DetachVideoContent()
        {
            if (_videoContent != null)
            {
                // The descriptor may be null if FromProperty found no match, and then nothing was
                // ever added.
                s_videoModeDescriptor?.RemoveValueChanged(_videoContent, OnVideoModeChanged);
            }
            _videoContent = null;
        }

        private void OnVideoModeChanged(object sender, EventArgs e)
        {
            ApplyForVideoMode();
        }

        private void OnVideoModeTick(object sender, EventArgs e)
        {
            ApplyForVideoMode();
        }

        /// <summary>
        /// Apply the tile widget UI according to the current <see cref="VideoMode"/>.
        /// For <see cref="VideoMode.Playback"/>, hide the entire widget and skip all
        /// status handling so the ROI overlay toggle is not shown for a playback frame.
        /// </summary>
        private void ApplyForVideoMode()
        {
            var currentMode = _videoContent?.VideoMode;
            // Both the change event and the 1 s tick land here, so an unchanged mode (including
            // null to null) does nothing. A status change that comes without a mode change is
            // drawn by OnStatusChanged instead.
            if (currentMode == _lastVideoMode) return;
            _lastVideoMode = currentMode;

            // Playback hides the whole widget and leaves _overlayStatus as it was.
            if (currentMode == VideoMode.Playback)
            {
                HideCamera();
                return;
            }

            Visibility = Visibility.Visible;
            if (RoiStatusCache.Entries.TryGetValue(_camId, out var cachedData))
            {
                ApplyOverlayStatus(cachedData.status, cachedData.operation);
            }
            else
            {
                // With no cache entry for this camera, the widget shows the Hide icon with idle
                // tooltips.
                ApplyOverlayStatus(RoiStatus.Hide, RoiOperations.None);
            }
        }

        private void OnStatusChanged(Guid camId, GetRoiStatusResp data)
        {
            // StatusChanged is raised for every camera, so entries for other cameras are ignored.
            if (camId != _camId) return;

            // Marshal to the UI thread before touching the controls.
            Dispatcher.InvokeAsync(() => ApplyOverlayStatus(data.status, data.operation));
        }

        private void ApplyOverlayStatus(RoiStatus status, RoiOperations op)
        {
            _overlayStatus = status;
            if (status == RoiStatus.Show)
            {
                m_imgOverlay.Source = GlobalImage.OverlayCheck;
                // The tooltip shows an operation in progress when its flag bit is set in op. For
                // example, Show with the Show bit gives "Showing", and Hide with the Hide bit gives
                // "Hiding".
                m_btnOverlay.ToolTip = (op & RoiOperations.Show) > 0
                    ? UIStrings.TileWidget.Tooltip.Showing
                    : UIStrings.TileWidget.Tooltip.Hide;
            }
            else
            {
                m_imgOverlay.Source = GlobalImage.Overlay;
                m_btnOverlay.ToolTip = (op & RoiOperations.Hide) > 0
                    ? UIStrings.TileWidget.Tooltip.Hiding
                    : UIStrings.TileWidget.Tooltip.Show;
            }

            m_btnRefresh.ToolTip = (op & RoiOperations.Refresh) > 0
                ? UIStrings.TileWidget.Tooltip.Refreshing
                : UIStrings.TileWidget.Tooltip.Refresh;
        }

        private void OnOverlayClicked(object sender, RoutedEventArgs e)
        {
            // The call is not awaited. The icon changes only when StatusChanged reports the new
            // status back.
            RoiStatusCache.SetStatusAsync(_camId, _overlayStatus == RoiStatus.Show ? RoiStatus.Hide : RoiStatus.Show);
        }

        private void OnRefreshClicked(object sender, RoutedEventArgs e)
        {
            RoiStatusCache.RefreshDataAsync(_camId);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            RoiStatusCache.StatusChanged -= OnStatusChanged;
            // The timer and the descriptor handler both hold a reference to this view, so both are
            // released here. The content itself is kept for OnLoaded to attach again.
            _videoModeTimer.Stop();
            if (_videoContent != null)
            {
                s_videoModeDescriptor?.RemoveValueChanged(_videoContent, OnVideoModeChanged);
            }
        }

        /// <summary>
        /// One descriptor is shared by every view; handlers are added and removed per VideoContent
        /// instance.
        /// </summary>
        private static readonly DependencyPropertyDescriptor s_videoModeDescriptor =
            DependencyPropertyDescriptor.FromProperty(VideoContent.VideoModeProperty, typeof(VideoContent));
    }
}
