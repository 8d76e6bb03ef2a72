/*
 * Row of ActionMgrControl: one configured action as the editor shows it. Every setter raises
 * PropertyChanged only when the value changes, and then also announces the derived members
 * (kind flags, error summary, test and select-button state), which read the fields on each access.
 * Changing what a test exercises (kind, URL, body, expected text, audio file or text) marks the
 * action as needing a new test; the control clears that flag after Load and after a passed test.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Resources;

namespace SmartSearch.Plugin.Client.CustomConfig
{
    public class ActionItem : INotifyPropertyChanged
    {
        /// <summary>Same limits as the editor's text boxes in ActionMgrControl.</summary>
        private const int MaxDescriptionLength = 128;
        private const int MaxTtsLength = 256;

        private Guid m_guid;
        private long m_ts;
        private string m_buildin;
        private string m_name;
        private string m_description;
        private string m_icon;
        private string m_expected;
        private string m_testCameras;
        private int m_testCamerasCnt;
        private string m_testCamerasDisplay;
        private ActionKind m_actionKind;
        private AudioKind m_audioKind;
        private string m_urlSuffix;
        private string m_requestBody;
        private Guid m_audioFileGuid;
        private string m_audioFileName;
        private bool m_audioFileMissing;
        private string m_ttsText;
        private bool m_needTest;
        private string m_nameError;

        public Guid Guid { get => m_guid; set => Set(ref m_guid, value); }
        public long Ts { get => m_ts; set => Set(ref m_ts, value); }
        /// <summary>BuiltinKind.Builtin or BuiltinKind.UserDefine.</summary>
        public string Buildin { get => m_buildin; set => Set(ref m_buildin, value); }
        public string Name { get => m_name; set => Set(ref m_name, value); }
        public string Description { get => m_description; set => Set(ref m_description, value); }
        /// <summary>Resource path such as "Icons/1_like.png".</summary>
        public string Icon { get => m_icon; set => Set(ref m_icon, value); }
        public string Expected { get => m_expected; set => SetTested(ref m_expected, value); }
        /// <summary>Camera Guids joined by ';'.</summary>
        public string TestCameras { get => m_testCameras; set => Set(ref m_testCameras, value); }
        public int TestCamerasCnt { get => m_testCamerasCnt; set => Set(ref m_testCamerasCnt, value); }
        public string TestCamerasDisplay { get => m_testCamerasDisplay; set => Set(ref m_testCamerasDisplay, value); }
        public ActionKind ActionKind { get => m_actionKind; set => SetTested(ref m_actionKind, value); }
        public AudioKind AudioKind { get => m_audioKind; set => SetTested(ref m_audioKind, value); }
        public string UrlSuffix { get => m_urlSuffix; set => SetTested(ref m_urlSuffix, value); }
        public string RequestBody { get => m_requestBody; set => SetTested(ref m_requestBody, value); }
        public Guid AudioFileGuid { get => m_audioFileGuid; set => SetTested(ref m_audioFileGuid, value); }
        public string AudioFileName { get => m_audioFileName; set => Set(ref m_audioFileName, value); }
        public bool AudioFileMissing { get => m_audioFileMissing; set => Set(ref m_audioFileMissing, value); }
        public string TtsText { get => m_ttsText; set => SetTested(ref m_ttsText, value); }
        public bool NeedTest { get => m_needTest; set => Set(ref m_needTest, value); }
        /// <summary>Set by the control's name check; null when the name is valid.</summary>
        public string NameError { get => m_nameError; set => Set(ref m_nameError, value); }

        public bool IsHttp => (m_actionKind == ActionKind.HttpGet) || (m_actionKind == ActionKind.HttpPost);
        public bool IsHttpPost => m_actionKind == ActionKind.HttpPost;
        public bool IsAudioBroadcast => m_actionKind == ActionKind.AudioBroadcast;
        public bool IsAudioFile => IsAudioBroadcast && (m_audioKind == AudioKind.AudioFile);
        public bool IsTts => IsAudioBroadcast && (m_audioKind == AudioKind.TextToSpeech);
        public bool HasAudioFile => m_audioFileGuid != Guid.Empty;
        /// <summary>Built-in actions are locked: they cannot be deleted.</summary>
        public bool ShowLockButton => m_buildin == BuiltinKind.Builtin;

        /// <summary>
        /// The Test button needs test cameras and an action whose content is complete; the name
        /// and the test state do not matter for a test.
        /// </summary>
        public bool CanTest => (m_testCamerasCnt > 0) && (ContentError == null);

        public string SelectCamerasText => (m_testCamerasCnt > 0)
            ? string.Format(UIStrings.Common.Button.SelectFormat, m_testCamerasCnt)
            : UIStrings.Common.Button.Select;

        public bool HasError => !string.IsNullOrEmpty(ErrorSummary);

        /// <summary>
        /// The first error in form order: name, description, the content of the chosen kind, then
        /// the test. Null when the action can be saved.
        /// </summary>
        public string ErrorSummary
        {
            get
            {
                if (!string.IsNullOrEmpty(m_nameError))
                {
                    return m_nameError;
                }
                if ((m_description != null) && (m_description.Length > MaxDescriptionLength))
                {
                    return string.Format(UIStrings.ActionMgr.Error.DescriptionTooLongFormat, MaxDescriptionLength);
                }
                var content = ContentError;
                if (content != null)
                {
                    return content;
                }
                if (m_needTest)
                {
                    // With no test cameras the action cannot have been tested at all.
                    return (m_testCamerasCnt > 0) ? UIStrings.ActionMgr.Error.NeedTestAny : UIStrings.ActionMgr.Error.NotTested;
                }
                return null;
            }
        }

        private string ContentError
        {
            get
            {
                if (IsHttp && string.IsNullOrWhiteSpace(m_urlSuffix))
                {
                    return UIStrings.ActionMgr.Error.UrlRequired;
                }
                if (IsHttpPost && string.IsNullOrWhiteSpace(m_requestBody))
                {
                    return UIStrings.ActionMgr.Error.BodyRequired;
                }
                if (IsAudioFile)
                {
                    if (m_audioFileMissing)
                    {
                        return UIStrings.ActionMgr.Error.AudioFileNotFound;
                    }
                    if (m_audioFileGuid == Guid.Empty)
                    {
                        return UIStrings.ActionMgr.Error.AudioFileRequired;
                    }
                }
                if (IsTts)
                {
                    if (string.IsNullOrWhiteSpace(m_ttsText))
                    {
                        return UIStrings.ActionMgr.Error.TtsRequired;
                    }
                    if (m_ttsText.Length > MaxTtsLength)
                    {
                        return string.Format(UIStrings.ActionMgr.Error.TtsTooLongFormat, MaxTtsLength);
                    }
                }
                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(name);
            OnPropertyChanged(nameof(IsHttp));
            OnPropertyChanged(nameof(IsHttpPost));
            OnPropertyChanged(nameof(IsAudioBroadcast));
            OnPropertyChanged(nameof(IsAudioFile));
            OnPropertyChanged(nameof(IsTts));
            OnPropertyChanged(nameof(HasAudioFile));
            OnPropertyChanged(nameof(ShowLockButton));
            OnPropertyChanged(nameof(CanTest));
            OnPropertyChanged(nameof(SelectCamerasText));
            OnPropertyChanged(nameof(ErrorSummary));
            OnPropertyChanged(nameof(HasError));
            return true;
        }

        private void SetTested<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Set(ref field, value, name))
            {
                NeedTest = true;
            }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
