using Genetec.Sdk.Entities;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Controls.CheckedComboBox;
using SmartSearch.Plugin.Common.Request;
using SmartSearch.Plugin.Common.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SmartSearch.Plugin.Client.CustomConfig
{
    /// <summary>
    /// The plug-in settings tab: tile show and refresh frequency (the ROI settings), the server
    /// voice, and unified authentication for chosen cameras. The settings are sent on Save by the
    /// page (update.role.config); unified authentication is sent at once.
    /// </summary>
    public partial class PluginConfigControl : UserControl
    {
        private readonly CheckedComboBoxViewModel<Camera> m_cameraModel;

        /// <summary>
        /// Set while the controls are filled from the role configuration or the server, so their
        /// change handlers neither record an edit nor raise DataChanged.
        /// </summary>
        private bool m_loading = false;

        // The values shown, and the ones last loaded or saved; a difference is a pending edit.
        private int m_tileShow;
        private RefreshFrequencyKind m_refreshFrequency;
        private string m_voiceName;
        private int m_baseTileShow;
        private RefreshFrequencyKind m_baseRefreshFrequency;
        private string m_baseVoiceName;

        public event Action<byte[], Action<ExecUnifiedAuthResponse>>? SyncUnifiedAuthRequested;
        public event Action? DataChanged;

        public PluginConfigControl()
        {
            InitializeComponent();

            m_refreshFrequencyBox.ItemsSource = new List<KeyValuePair<RefreshFrequencyKind, string>>
            {
                new KeyValuePair<RefreshFrequencyKind, string>(RefreshFrequencyKind.Manually, UIStrings.PluginConfig.RefreshFrequency.Manually),
                new KeyValuePair<RefreshFrequencyKind, string>(RefreshFrequencyKind.Every10Minutes, UIStrings.PluginConfig.RefreshFrequency._10min),
                new KeyValuePair<RefreshFrequencyKind, string>(RefreshFrequencyKind.Every30Minutes, UIStrings.PluginConfig.RefreshFrequency._30min),
                new KeyValuePair<RefreshFrequencyKind, string>(RefreshFrequencyKind.Every1Hour, UIStrings.PluginConfig.RefreshFrequency._1hour),
                new KeyValuePair<RefreshFrequencyKind, string>(RefreshFrequencyKind.Every24Hour, UIStrings.PluginConfig.RefreshFrequency._24hour),
            };

            m_cameraModel = new CheckedComboBoxViewModel<Camera>
            {
                DisplayMemberFunc = camera => camera?.Name ?? string.Empty,
                ShowShort = true,
            };
            m_cameraModel.SelectedItemsChange += (s, e) => m_syncUnifiedAuthBtn.IsEnabled = m_cameraModel.SelectedItems.Any();
            m_unifiedAuthCameras.DataContext = m_cameraModel;
        }

        public bool RoiDirty => m_tileShow != m_baseTileShow || m_refreshFrequency != m_baseRefreshFrequency;

        public bool VoiceDirty => !string.Equals(m_voiceName, m_baseVoiceName, StringComparison.Ordinal);

        public int TileShow => m_tileShow;

        public RefreshFrequencyKind RefreshFrequency => m_refreshFrequency;

        public string VoiceName => m_voiceName;

        public bool IsChanged()
        {
            return RoiDirty || VoiceDirty;
        }

        /// <summary>
        /// Every value on this tab is picked from a fixed choice, so there is nothing to reject.
        /// </summary>
        public string GetValidationError()
        {
            return null;
        }

        /// <summary>
        /// The values just saved become the ones the edits are compared with.
        /// </summary>
        public void ClearPending()
        {
            m_baseTileShow = m_tileShow;
            m_baseRefreshFrequency = m_refreshFrequency;
            m_baseVoiceName = m_voiceName;
        }

        /// <summary>
        /// Drops pending edits: the settings are shown again from the role configuration that
        /// EntityMonitor holds, and the unified-authentication camera choice is cleared.
        /// </summary>
        public void Reset()
        {
            var cfg = Global.EntityMonitor?.RoleConfig;
            m_baseTileShow = m_tileShow = cfg?.TileShow ?? 0;
            m_baseRefreshFrequency = m_refreshFrequency = cfg?.RefreshFrequency ?? RefreshFrequencyKind.Manually;
            m_baseVoiceName = m_voiceName = cfg?.VoiceName;

            m_loading = true;
            m_tileShowBox.IsChecked = m_tileShow != 0;
            m_refreshFrequencyBox.SelectedValue = m_refreshFrequency;
            m_voiceBox.SelectedValue = m_voiceName;
            m_loading = false;

            m_cameraModel.ItemsSource = Global.EntityMonitor?.GetValidCamerasOrdered()?.ToList() ?? [];
            m_syncUnifiedAuthBtn.IsEnabled = false;
        }

        /// <summary>
        /// Lists the server's voices. Unless the voice was edited, the server's current voice is
        /// shown; "none" means the server has none set.
        /// </summary>
        public void Update(GetServerInfo info)
        {
            if (info == null) return;

            m_loading = true;
            m_voiceBox.ItemsSource = (info.voices ?? new List<ServerVoiceInfo>())
                .Select(v => new KeyValuePair<string, string>(v.name,
                    $"{(string.IsNullOrEmpty(v.desc) ? v.name : v.desc)} ({UIStrings.LocalizeVoiceGender(v.gender)}, {UIStrings.LocalizeVoiceAge(v.age)})"))
                .ToList();
            if (!VoiceDirty)
            {
                var current = info.curVoiceName;
                m_baseVoiceName = m_voiceName = string.IsNullOrEmpty(current) || current == "none" ? null : current;
            }
            m_voiceBox.SelectedValue = m_voiceName;
            m_loading = false;
        }

        /// <summary>
        /// Rebuilds the camera list so newly added cameras can be chosen; cameras still present
        /// keep their check.
        /// </summary>
        public void ValidateCameraSelections()
        {
            var selected = new HashSet<Guid>(m_cameraModel.SelectedItems.Select(x => x.Guid));
            var cameras = Global.EntityMonitor?.GetValidCamerasOrdered()?.ToList() ?? [];
            m_cameraModel.ItemsSource = cameras;
            m_cameraModel.SelectedItems = cameras.Where(x => selected.Contains(x.Guid)).ToList();
            m_syncUnifiedAuthBtn.IsEnabled = m_cameraModel.SelectedItems.Any();
        }

        private void OnTileShowClick(object sender, RoutedEventArgs e)
        {
            if (m_loading) return;
            m_tileShow = m_tileShowBox.IsChecked == true ? 1 : 0;
            DataChanged?.Invoke();
        }

        private void OnRefreshFrequencyChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_loading || m_refreshFrequencyBox.SelectedValue == null) return;
            m_refreshFrequency = (RefreshFrequencyKind)m_refreshFrequencyBox.SelectedValue;
            DataChanged?.Invoke();
        }

        private void OnVoiceChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_loading || m_voiceBox.SelectedValue == null) return;
            m_voiceName = (string)m_voiceBox.SelectedValue;
            DataChanged?.Invoke();
        }

        /// <summary>
        /// Sends exec.unified_auth for the chosen cameras through the page. The server splits
        /// ExecUnifiedAuth.cams on ';'. The button shows "Synchronizing" until the page reports
        /// the answer (null when none came).
        /// </summary>
        private void OnSyncUnifiedAuthClick(object sender, RoutedEventArgs e)
        {
            var req = new ExecUnifiedAuth
            {
                cams = string.Join(";", m_cameraModel.SelectedItems.Select(x => x.Guid)),
                enable = m_unifiedAuthEnableBox.IsChecked == true ? 1 : 0,
            };

            m_syncUnifiedAuthBtn.IsEnabled = false;
            m_syncUnifiedAuthBtn.Content = UIStrings.Common.Button.Synchronizing;
            SyncUnifiedAuthRequested?.Invoke(req.Serialize(), resp =>
            {
                m_syncUnifiedAuthBtn.Content = UIStrings.Common.Button.SynchronizeNow;
                m_syncUnifiedAuthBtn.IsEnabled = m_cameraModel.SelectedItems.Any();
            });
        }
    }
}
