/*
 * Row of ActionPresetControl: one preset, an action plus the cameras it runs on. Every setter
 * raises PropertyChanged only when the value changes, and then also announces the derived members
 * (HasAction, error summary, select-button text). A new preset needs a test; the control clears
 * NeedTest for loaded presets and after a test that passed on every camera.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SmartSearch.Plugin.Common.Resources;

namespace SmartSearch.Plugin.Client.CustomConfig
{
    public class ActionPreset : INotifyPropertyChanged
    {
        private Guid m_guid;
        private long m_ts;
        private string m_name;
        private Guid m_actionId;
        private bool m_actionMissing;
        private string m_linkCameras;
        private int m_linkCamerasCnt;
        private string m_linkCamerasDisplay;
        private bool m_needTest = true;
        private string m_nameError;

        public Guid Guid { get => m_guid; set => Set(ref m_guid, value); }
        public long Ts { get => m_ts; set => Set(ref m_ts, value); }
        public string Name { get => m_name; set => Set(ref m_name, value); }
        public Guid ActionId { get => m_actionId; set => Set(ref m_actionId, value); }
        /// <summary>Set when the preset's action was deleted; ActionId is then cleared.</summary>
        public bool ActionMissing { get => m_actionMissing; set => Set(ref m_actionMissing, value); }
        /// <summary>Camera Guids joined by ';'.</summary>
        public string LinkCameras { get => m_linkCameras; set => Set(ref m_linkCameras, value); }
        public int LinkCamerasCnt { get => m_linkCamerasCnt; set => Set(ref m_linkCamerasCnt, value); }
        public string LinkCamerasDisplay { get => m_linkCamerasDisplay; set => Set(ref m_linkCamerasDisplay, value); }
        public bool NeedTest { get => m_needTest; set => Set(ref m_needTest, value); }
        /// <summary>Set by the control's name check; null when the name is valid.</summary>
        public string NameError { get => m_nameError; set => Set(ref m_nameError, value); }

        public bool HasAction => m_actionId != Guid.Empty;

        public string SelectCamerasText => (m_linkCamerasCnt > 0)
            ? string.Format(UIStrings.Common.Button.SelectFormat, m_linkCamerasCnt)
            : UIStrings.Common.Button.Select;

        public bool HasError => !string.IsNullOrEmpty(ErrorSummary);

        /// <summary>
        /// The first error in form order: name, action, cameras, then the test. Null when the preset
        /// can be saved.
        /// </summary>
        public string ErrorSummary
        {
            get
            {
                if (!string.IsNullOrEmpty(m_nameError))
                {
                    return m_nameError;
                }
                if (!HasAction)
                {
                    return m_actionMissing ? UIStrings.ActionPreset.Error.ActionNotFound : UIStrings.ActionPreset.Error.ActionRequired;
                }
                if (m_linkCamerasCnt <= 0)
                {
                    return UIStrings.ActionPreset.Error.LinkCamerasRequired;
                }
                if (m_needTest)
                {
                    return UIStrings.ActionPreset.Error.NeedTestAll;
                }
                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            OnPropertyChanged(name);
            OnPropertyChanged(nameof(HasAction));
            OnPropertyChanged(nameof(SelectCamerasText));
            OnPropertyChanged(nameof(ErrorSummary));
            OnPropertyChanged(nameof(HasError));
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
