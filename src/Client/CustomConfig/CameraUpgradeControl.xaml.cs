using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Resources;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SmartSearch.Plugin.Client.CustomConfig
{
    /// <summary>
    /// The Upgrade tab: one row per camera from get.upgrade.status, and the check-version and
    /// upgrade requests for the checked rows.
    /// </summary>
    public partial class CameraUpgradeControl : UserControl
    {
        private ObservableCollection<CameraUpgradeStatus> m_listStatus = new ObservableCollection<CameraUpgradeStatus>();

        private bool m_suppressHeaderUpdate = false;

        public event Action<byte[]>? CheckVersionRequested;
        public event Action<byte[]>? UpgradeRequested;

        public CameraUpgradeControl()
        {
            InitializeComponent();

            m_listView.DataContext = m_listStatus;
            UpdateSelectLabel();
        }

        /// <summary>
        /// Unchecks every row. The rows stay, the next poll refreshes them.
        /// </summary>
        public void Reset()
        {
            m_suppressHeaderUpdate = true;
            foreach (var item in m_listStatus)
            {
                item.IsChecked = false;
            }
            m_suppressHeaderUpdate = false;
            UpdateSelectLabel();
        }

        /// <summary>
        /// Clears the online-check results shown, since refresh.upgrade.status starts a new check;
        /// the next poll brings the new ones.
        /// </summary>
        public void ResetCheckStatus()
        {
            foreach (var item in m_listStatus)
            {
                item.OnlineCheckStatus = string.Empty;
                item.NewVersion = string.Empty;
            }
        }

        /// <summary>
        /// Merges the new list into the existing rows, as CameraAuthControl does, so checked rows
        /// stay checked. A null payload or null list leaves the table as it is.
        /// </summary>
        public void Update(GetCamUpgrade data)
        {
            if (data?.list is null) return;

            var incoming = data.list.ToDictionary(c => c.guid);
            var existing = m_listStatus.ToDictionary(c => c.Guid);

            foreach (var item in m_listStatus.Where(x => !incoming.ContainsKey(x.Guid)).ToList())
                m_listStatus.Remove(item);

            foreach (var cam in data.list)
            {
                if (!existing.TryGetValue(cam.guid, out var row))
                {
                    row = new CameraUpgradeStatus { Guid = cam.guid };
                    m_listStatus.Add(row);
                }

                row.Camera = cam.camera;
                row.Model = cam.model;
                row.MacAddr = cam.macAddr;
                row.NetAddr = cam.netAddr;
                row.Archiver = cam.archiver;
                row.CurrentVersion = cam.currentVersion;
                row.OnlineCheckStatus = cam.onlineCheckStatus;
                row.NewVersion = cam.newVersion;
                row.Progress = cam.progress;
            }

            UpdateSelectLabel();
        }

        private void OnHeaderCheckClick(object sender, RoutedEventArgs e)
        {
            m_suppressHeaderUpdate = true;
            var checkAll = !(m_listStatus.Count > 0 && m_listStatus.All(x => x.IsChecked));
            foreach (var item in m_listStatus)
            {
                item.IsChecked = checkAll;
            }
            m_suppressHeaderUpdate = false;
            UpdateSelectLabel();
        }

        private void OnRowCheckChanged(object sender, RoutedEventArgs e)
        {
            UpdateSelectLabel();
        }

        private void UpdateSelectLabel()
        {
            if (m_suppressHeaderUpdate) return;

            var total = m_listStatus.Count;
            var checkedCount = m_listStatus.Count(x => x.IsChecked);
            m_selectLabel.Content = string.Format(UIStrings.Common.Hint.SelectedFormat, checkedCount, total);

            m_headerCheckBox.IsChecked = total > 0 && checkedCount == total;
            m_checkVersionBtn.IsEnabled = checkedCount > 0;
            m_upgradeBtn.IsEnabled = checkedCount > 0;
        }

        /// <summary>
        /// The checked cameras go as one comma-joined string, which is how the server splits
        /// CheckCamVersion.cams and UpgradeCam.cams. The buttons are enabled only while a row is
        /// checked.
        /// </summary>
        private string CheckedCams()
        {
            return string.Join(",", m_listStatus.Where(x => x.IsChecked).Select(x => x.Guid));
        }

        private void OnCheckVersionClick(object sender, RoutedEventArgs e)
        {
            CheckVersionRequested?.Invoke(new CheckCamVersion { cams = CheckedCams() }.Serialize());
        }

        private void OnUpgradeClick(object sender, RoutedEventArgs e)
        {
            UpgradeRequested?.Invoke(new UpgradeCam { cams = CheckedCams() }.Serialize());
        }
    }
}
