/*
 * Holds one audio clip as a WPF list row. The byte payload, rate, channel count, bit depth,
 * duration and timestamp are plain properties. The row state (number, name, checked, playing,
 * built-in kind) raises PropertyChanged only when a value actually changes. Setting Buildin also
 * announces ShowBuiltInDash and ShowDeleteButton. These two flags are computed from the same
 * field, so a bound row switches between showing a dash and a delete button with no extra calls.
 */
using System;
using System.ComponentModel;

namespace SmartSearch.Plugin.Client.CustomConfig {
    public class AudioFile : INotifyPropertyChanged {
        /// <summary>
        /// These auto-properties raise no change notification, so a binding to them only sees the
        /// value present when it first reads them.
        /// </summary>
        public System.Guid Guid { get; set; }
        public byte[] Data { get; set; }
        public long Ts { get; set; }
        public int Rate { get; set; }
        public int Channels { get; set; }
        public int Bits { get; set; }
        public int Duration { get; set; }

        private bool m_isChecked;
        public bool IsPlaying
        {
            get => m_isPlaying;
            set
            {
                // The equality guard keeps repeated assignments quiet; setting IsPlaying to true
                // twice raises only one notification.
                if(m_isPlaying != value)
                {
                    m_isPlaying = value;
                    OnPropertyChanged(nameof(IsPlaying));
                }
            }
        }
        public bool IsChecked
        {
            get => m_isChecked;
            set
            {
                if(m_isChecked != value)
                {
                    m_isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }

        private int m_no;
        public int No
        {
            get => m_no;
            set
            {
                if (m_no != value)
                {
                    m_no = value;
                    OnPropertyChanged(nameof(No));
                }
            }
        }

        private string m_name;
        public string Name
        {
            get => m_name;
            set
            {
                if (m_name != value)
                {
                    m_name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        private string m_buildin;
        public string Buildin
        {
            get => m_buildin;
            set
            {
                if (m_buildin != value)
                {
                    m_buildin = value;
                    OnPropertyChanged(nameof(Buildin));
                    // Both derived flags read m_buildin on every access, so they are announced
                    // here after the field is assigned; without these calls bound controls would
                    // keep the old dash or button.
                    OnPropertyChanged(nameof(ShowBuiltInDash));
                    OnPropertyChanged(nameof(ShowDeleteButton));
                }
            }
        }

        /// <summary>
        /// The two flags are exact complements for any Buildin value, including null, which makes
        /// ShowDeleteButton true and ShowBuiltInDash false.
        /// </summary>
        public bool ShowBuiltInDash => m_buildin == SmartSearch.Plugin.Common.BuiltinKind.Builtin;
        public bool ShowDeleteButton => m_buildin != SmartSearch.Plugin.Common.BuiltinKind.Builtin;

        public event PropertyChangedEventHandler PropertyChanged;

        private bool m_isPlaying;

        private void OnPropertyChanged(string name)
        {
            // The null-conditional call skips raising when nothing is subscribed; handlers run
            // synchronously on the thread of the setter.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
