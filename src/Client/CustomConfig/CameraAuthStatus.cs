/*
 * Represents one camera row in a licensing status list for WPF binding, with each setter raising
 * PropertyChanged only when its value changes. Three raw values have display companions that are
 * recomputed on every read. MacAddr becomes six uppercase hyphen-separated pairs, NetAddr is cut
 * down to host or host:port, and Status is passed through UIStrings.LocalizeStatus. Each raw
 * setter also announces its display property, because that is the only way bound views learn the
 * computed text has changed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using SmartSearch.Plugin.Common.Resources;

namespace SmartSearch.Plugin.Client.CustomConfig
{
    public class CameraAuthStatus : INotifyPropertyChanged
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
                    OnPropertyChanged(nameof(MacAddrDisplay));
                }
            }
        }

        public string MacAddrDisplay
        {
            get
            {
                // Null or empty input is passed through unchanged instead of being formatted.
                if (string.IsNullOrEmpty(m_macAddr))
                    return m_macAddr;
                // Hyphen, colon and dot separators are all stripped, so "aa:bb:cc:dd:ee:ff",
                // "aa-bb-cc-dd-ee-ff" and "aabb.ccdd.eeff" all reduce to the same twelve
                // characters.
                string raw = m_macAddr.Replace("-", "").Replace(":", "").Replace(".", "");
                // Any other length is returned as stored, which also keeps the Substring calls
                // below from running past the end.
                if (raw.Length != 12)
                    return m_macAddr;
                // Slices the twelve characters into pairs at offsets 0, 2 through 10 and joins
                // them, so "aabbccddeeff" becomes "AA-BB-CC-DD-EE-FF".
                return string.Join("-", System.Linq.Enumerable.Range(0,6)
                    .Select(i => raw.Substring(i * 2, 2))).ToUpper();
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
                // Text that does not parse as an absolute URI is shown exactly as stored.
                if (!Uri.TryCreate(m_netAddr, UriKind.Absolute, out var u))
                    return m_netAddr;
                if ((u.Scheme == "http" && u.Port == 80) || (u.Scheme == "https" && u.Port == 443) || u.IsDefaultPort)
                    return u.Host;
                return $"{u.Host}:{u.Port}";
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

        private string m_status;
        public string Status
        {
            get => m_status;
            set
            {
                if (m_status != value)
                {
                    m_status = value;
                    OnPropertyChanged(nameof(Status));
                    // StatusDisplay has no field of its own, so it is announced together with the
                    // raw status it is derived from.
                    OnPropertyChanged(nameof(StatusDisplay));
                }
            }
        }

        /// <summary>
        /// The status is localized again on every read, so bound text follows whatever
        /// UIStrings.LocalizeStatus returns at that moment.
        /// </summary>
        public string StatusDisplay => UIStrings.LocalizeStatus(m_status);

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            // This has the same pattern as the audio clip row: it raises only when subscribers
            // exist, and it runs synchronously inside the setter.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
