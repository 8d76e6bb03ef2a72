/*
 * Holds one camera row of a firmware-upgrade list and raises PropertyChanged so bound WPF views
 * refresh. Each setter stores a value only when it differs, then announces that property. Computed
 * properties have no setter of their own, so the setter of every field they read also announces
 * them. MacAddr, NetAddr, the online-check pair and Progress feed read-only display properties
 * that are recomputed on every read.
 */
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Resources;
using System;
using System.ComponentModel;
using System.Linq;

namespace SmartSearch.Plugin.Client.CustomConfig
{
    public class CameraUpgradeStatus : INotifyPropertyChanged
    {
        public Guid Guid { get; set; }
        private bool m_isChecked;
        public bool IsChecked
        {
            get => m_isChecked;
            set
            {
                if (m_isChecked != value)
                {
                    m_isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }


        private string m_camera;
        public string Camera
        {
            get => m_camera;
            set
            {
                if (m_camera != value)
                {
                    m_camera = value;
                    OnPropertyChanged(nameof(Camera));
                }
            }
        }

        private string m_model;
        public string Model
        {
            get => m_model;
            set
            {
                if (m_model != value)
                {
                    m_model = value;
                    OnPropertyChanged(nameof(Model));
                }
            }
        }

        private string m_macAddr;
        public string MacAddr
        {
            get => m_macAddr;
            set
            {
                if (m_macAddr != value)
                {
                    m_macAddr = value;
                    OnPropertyChanged(nameof(MacAddr));
                    // MacAddrDisplay is computed from m_macAddr, so it must be announced here or
                    // bound views keep the old text.
                    OnPropertyChanged(nameof(MacAddrDisplay));
                }
            }
        }

        public string MacAddrDisplay
        {
            get
            {
                // Null or empty input is returned as is, so the view shows nothing rather than
                // failing.
                if (string.IsNullOrEmpty(m_macAddr))
                    return m_macAddr;

                // Separators are stripped so colon, dash and dotted forms all normalize, e.g.
                // "aa:bb:cc:dd:ee:ff" becomes "aabbccddeeff" and then "AA-BB-CC-DD-EE-FF".
                var raw = m_macAddr.Replace("-", "").Replace(":", "").Replace(".", "");

                // Anything other than 12 characters after stripping cannot be split into six
                // pairs, so the raw text is shown unchanged.
                if (raw.Length != 12)
                    return m_macAddr;

                return string.Join("-", Enumerable.Range(0, 6)
                    .Select(i => raw.Substring(i * 2, 2)))
                    .ToUpper();
            }
        }

        private string m_netAddr;
        public string NetAddr
        {
            get => m_netAddr;
            set
            {
                if (m_netAddr != value)
                {
                    m_netAddr = value;
                    OnPropertyChanged(nameof(NetAddr));
                    OnPropertyChanged(nameof(NetAddrDisplay));
                }
            }
        }

        public string NetAddrDisplay
        {
            get
            {
                if (string.IsNullOrEmpty(m_netAddr))
                    return m_netAddr;

                // Text that does not parse as an absolute URI is shown as entered.
                if (!Uri.TryCreate(m_netAddr, UriKind.Absolute, out var uri))
                    return m_netAddr;

                if ((uri.Scheme == "http" && uri.Port == 80)
                    || (uri.Scheme == "https" && uri.Port == 443)
                    || uri.IsDefaultPort)
                {
                    return uri.Host;
                }

                return $"{uri.Host}:{uri.Port}";
            }
        }

        private string m_archiver;
        public string Archiver
        {
            get => m_archiver;
            set
            {
                if (m_archiver != value)
                {
                    m_archiver = value;
                    OnPropertyChanged(nameof(Archiver));
                }
            }
        }


        private string m_currentVersion;
        public string CurrentVersion
        {
            get => m_currentVersion;
            set
            {
                if (m_currentVersion != value)
                {
                    m_currentVersion = value;
                    OnPropertyChanged(nameof(CurrentVersion));
                }
            }
        }

        private string m_onlineCheckStatus;
        public string OnlineCheckStatus
        {
            get => m_onlineCheckStatus;
            set
            {
                if (m_onlineCheckStatus != value)
                {
                    m_onlineCheckStatus = value;
                    OnPropertyChanged(nameof(OnlineCheckStatus));
                    // OnlineCheckDisplay reads both the status and the new version, so either
                    // setter must announce it.
                    OnPropertyChanged(nameof(OnlineCheckDisplay));
                }
            }
        }

        private string m_newVersion;
        public string NewVersion
        {
            get => m_newVersion;
            set
            {
                if (m_newVersion != value)
                {
                    m_newVersion = value;
                    OnPropertyChanged(nameof(NewVersion));
                    OnPropertyChanged(nameof(OnlineCheckDisplay));
                }
            }
        }

        public string OnlineCheckDisplay
        {
            get
            {
                // When an update is available and its version is known, the version number is
                // shown instead of the localized status word.
                if (this.m_onlineCheckStatus == StatusValue.Available &&
                    !string.IsNullOrEmpty(this.m_newVersion))
                {
                    return this.m_newVersion;
                }

                return UIStrings.LocalizeStatus(this.m_onlineCheckStatus);
            }
        }


        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            // The null-conditional call skips raising when no view has subscribed.
            this.PropertyChanged?.Invoke(this, new(name));
        }

        private string m_progress;
        public string Progress
        {
            get => m_progress;
            set
            {
                if (m_progress != value)
                {
                    m_progress = value;

                    // Progress feeds five computed properties, and each is announced so the text,
                    // bar, percent and icon switch together.
                    OnPropertyChanged(nameof(ShowProgressText));
                    OnPropertyChanged(nameof(Progress));
                    OnPropertyChanged(nameof(ProgressDisplay));
                    OnPropertyChanged(nameof(ShowProgressBar));
                    OnPropertyChanged(nameof(ProgressPercent));
                    OnPropertyChanged(nameof(ProgressIcon));
                }
            }
        }

        /// <summary>
        /// Text is shown only in the Init and ReadyToUpgrade states; every other value, null
        /// included, shows the progress bar instead.
        /// </summary>
        public bool ShowProgressText =>
            m_progress == ProgressValue.Init ||
            m_progress == ProgressValue.ReadyToUpgrade;

        public string ProgressDisplay =>
            UIStrings.LocalizeProgress(m_progress);

        /// <summary>
        /// As the exact complement of ShowProgressText, exactly one of the text or the bar is
        /// visible at any time.
        /// </summary>
        public bool ShowProgressBar => !ShowProgressText;

        public int ProgressPercent
        {
            get
            {
                // A numeric progress string is used directly as the percent, e.g. "45" gives 45,
                // with no clamping to 0–100.
                if (int.TryParse(m_progress, out int p))
                    return p;

                // For a non-numeric value, Success fills the bar to 100, and Fail, Init, null and
                // anything else give 0.
                return m_progress == ProgressValue.Success ? 100 : 0;
            }
        }

        public string ProgressIcon
        {
            get
            {
                // Only the two finished states get a distinct mark; every other state shows the
                // pending circle.
                if (m_progress == ProgressValue.Success) return "✓";
                if (m_progress == ProgressValue.Fail) return "✗";
                return "◌";
            }
        }
    }
}
