/*
 * Edits a list of actions, each an HTTP GET or POST call or an audio broadcast that plays a
 * recording or text-to-speech. The view has two panes: a list with add, duplicate and delete, and
 * a form bound to the single selected item. Load clones the host's data into a snapshot and builds
 * ActionItem objects, and edits to those items raise DataChanged through OnItemPropertyChanged.
 * The host then pulls BuildSavePayload and BuildDeletePayload, and calls ClearPending after a save
 * or Reset to discard changes. Audio files and presets come from host callbacks, which act as
 * empty sets while unset. Testing and save-as-preset are handed to the host through events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Genetec.Sdk.Entities;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Controls;
using SmartSearch.Plugin.Common.Controls.IconPicker;
using SmartSearch.Plugin.Common.Resources;

namespace SmartSearch.Plugin.Client.CustomConfig
{
    /// <summary>
    /// ActionMgrControl.xaml 的交互逻辑 — Action 动作管理控件。
    /// 左右两栏：列表（含新增/复制/删除）+ 详情表单（含测试）。
    /// 变更时 raise DataChanged，由宿主判断是否启用保存。
    /// </summary>
    public partial class ActionMgrControl : UserControl
    {
        /// <summary>
        /// Used for new items, and passed to the icon picker when the selected item has no icon.
        /// </summary>
        private const string DefaultIcon = "Icons/1_like.png";
        /// <summary>
        /// These limits are set as MaxLength on the text boxes. The name limit is also enforced by
        /// ValidateName and MakeUniqueName.
        /// </summary>
        private const int MaxNameLength = 128;
        private const int MaxDescriptionLength = 128;
        private const int MaxTtsLength = 256;

        // 新增项默认选中「Alarm1.wav」，找不到退回首项。
        private const string DefaultAudioName = "Alarm1";

        /// <summary>
        /// Bound to the list box as its ItemsSource. ResortItems reorders it with Move, so the
        /// bound collection and its items stay the same objects.
        /// </summary>
        private readonly ObservableCollection<ActionItem> m_items = new ObservableCollection<ActionItem>();
        /// <summary>
        /// Removed items keyed by Guid, so deleting the same Guid twice keeps one entry. The map is
        /// cleared only by ApplyLoadedItems and ClearPending.
        /// </summary>
        private readonly Dictionary<Guid, ActionItem> m_pendingDelete = new Dictionary<Guid, ActionItem>();
        /// <summary>
        /// Set by RaiseChanged. IsChanged also reports true while deletions are pending, even when
        /// this flag is false.
        /// </summary>
        private bool m_dirty;
        /// <summary>
        /// True while code itself sets the combo boxes. The SelectionChanged handlers check it, so
        /// those programmatic selections are not written back into the item.
        /// </summary>
        private bool m_syncingUiState;
        private ActionItem m_selected;
        /// <summary>
        /// Snapshot of the last loaded or saved state. BuildSavePayload diffs against it, and Reset
        /// rebuilds the list from a clone of it.
        /// </summary>
        private List<ActionDataInfo> m_loadedItems = new List<ActionDataInfo>();

        private Func<IReadOnlyList<AudioFile>> m_audioProvider;
        private Func<IReadOnlyList<ActionPreset>> m_presetProvider;

        /// <summary>
        /// DataChanged fires on every content edit. SaveAsPresetRequested passes the item, its
        /// camera ids and their display text. TestActionRequested passes the payload, the icon and
        /// a callback the host must invoke with the result.
        /// </summary>
        public event Action DataChanged;
        public event Action<ActionItem, string, string> SaveAsPresetRequested;
        public event Action<TestActionData, string, Action<TestActionResponse>> TestActionRequested;
        public event Action<Guid> ActionTypeChanged;

        /// <summary>提供录音下拉项的回调，由上层（"录音管理"插件）注入；返回 null/空即"无录音"。</summary>
        public void SetAudioProvider(Func<IReadOnlyList<AudioFile>> provider)
        {
            // Read on demand by RefreshAudioFiles, OnAddClick and EnsureDefaultAudioFile, so a
            // replaced provider takes effect on the next call.
            m_audioProvider = provider;
        }

        /// <summary>提供预设列表的回调，由上层注入；用于判断动作是否被预设引用。</summary>
        public void SetPresetProvider(Func<IReadOnlyList<ActionPreset>> provider)
        {
            // Read only by GetRemovable when Delete is clicked.
            m_presetProvider = provider;
        }

        /// <summary>按当前录音集刷新编辑态的声音下拉，并把当前动作相对该集标记缺失与否。</summary>
        public void RefreshAudioFiles()
        {
            // A null provider or null result leaves the list null. The combo box then has no items
            // and every recording Guid counts as missing.
            var list = m_audioProvider?.Invoke()?.ToList();
            // The flag keeps OnAudioFileChanged from treating the ItemsSource swap and the
            // SelectedValue set as a user choice.
            m_syncingUiState = true;
            try
            {
                m_audioFileBox.ItemsSource = list;
                // Example: with files {A, B}, an item pointing at C is flagged missing and one
                // pointing at A is cleared.
                var present = new HashSet<Guid>((list ?? Enumerable.Empty<AudioFile>()).Select(x => x.Guid));
                foreach (var a in m_items.Where(x => x.IsAudioFile))
                {
                    // An item with no Guid keeps its missing flag only when it still carries a
                    // file name; otherwise the flag is cleared.
                    if (a.AudioFileGuid != Guid.Empty)
                    {
                        a.AudioFileMissing = !present.Contains(a.AudioFileGuid);
                    }
                    else if (a.AudioFileMissing && !string.IsNullOrWhiteSpace(a.AudioFileName))
                    {
                        a.AudioFileMissing = true;
                    }
                    else if (a.AudioFileMissing)
                    {
                        a.AudioFileMissing = false;
                    }
                }
                if (m_selected != null)
                {
                    // Selects by Guid. A missing Guid matches no entry, so no file appears
                    // selected.
                    m_audioFileBox.SelectedValue = m_selected.AudioFileGuid;
                }
            }
            finally
            {
                m_syncingUiState = false;
            }
        }

        public ActionMgrControl()
        {
            InitializeComponent();

            // The markup compiler does not attach handlers to events declared on controls from
            // this assembly, so this one is wired in code.
            m_listBox.ItemsSource = m_items;
            // Wired here: the markup compiler connects no handler to an event of a control from
            // this assembly.
            m_testCamsBox.ClearClicked += OnTestCamsClearClicked;
            m_nameBox.MaxLength = MaxNameLength;
            m_descBox.MaxLength = MaxDescriptionLength;
            m_ttsBox.MaxLength = MaxTtsLength;

            // Action 类型下拉
            m_actionTypeBox.Items.Add(new ComboBoxItem { Content = UIStrings.ActionMgr.Type.HttpPost, Tag = ActionKind.HttpPost });
            m_actionTypeBox.Items.Add(new ComboBoxItem { Content = UIStrings.ActionMgr.Type.HttpGet, Tag = ActionKind.HttpGet });
            m_actionTypeBox.Items.Add(new ComboBoxItem { Content = UIStrings.ActionMgr.Type.AudioBroadcast, Tag = ActionKind.AudioBroadcast });
            // 音频类型下拉（录音 / 文字转语音）
            m_audioTypeBox.Items.Add(new ComboBoxItem { Content = UIStrings.ActionMgr.AudioType.File, Tag = AudioKind.AudioFile });
            m_audioTypeBox.Items.Add(new ComboBoxItem { Content = UIStrings.ActionMgr.AudioType.Tts, Tag = AudioKind.TextToSpeech });

            // With nothing loaded yet, this shows the empty hint and hides the form.
            UpdatePane();
        }

        /// <summary>当前列表。</summary>
        public IReadOnlyList<ActionItem> Items => m_items;

        /// <summary>是否有未保存的改动（含删除）。</summary>
        public bool IsChanged() => m_dirty || (m_pendingDelete.Count > 0);

        /// <summary>载入数据（克隆输入）；重置变更状态。由上层 Manage() 控制载入时机。</summary>
        public void Load(List<ActionDataInfo> list)
        {
            // Each entry is cloned, so editing the items never touches the caller's list. A null
            // list loads as empty.
            m_loadedItems = list?.Select(x => x?.Clone()).ToList() ?? new List<ActionDataInfo>();
            ApplyLoadedItems(m_loadedItems);
        }

        /// <summary>
        /// Rebuilds the list from data and resets all change state. Load and Reset both use it.
        /// </summary>
        private void ApplyLoadedItems(List<ActionDataInfo> list)
        {
            // The current selection's Guid is kept so the same action is reselected after a
            // reload.
            var preservedGuid = m_selected?.Guid;

            foreach (var old in m_items)
            {
                // Old items are unsubscribed so stale objects stop raising DataChanged.
                old.PropertyChanged -= OnItemPropertyChanged;
            }
            m_items.Clear();
            m_pendingDelete.Clear();
            m_dirty = false;
            if (list != null)
            {
                foreach (var d in list)
                {
                    // GetDisplay returns a pair: Item1 is the display text and Item2 the camera
                    // count.
                    var cams = Global.EntityMonitor.GetDisplay(d.cams);
                    var item = new ActionItem()
                    {
                        Guid = d.guid,
                        Ts = d.ts,
                        Buildin = d.buildin,
                        Name = d.name,
                        Description = d.desc,
                        Icon = d.icon,
                        Expected = d.expected,
                        TestCameras = d.cams,
                        TestCamerasCnt = cams.Item2,
                        TestCamerasDisplay = cams.Item1,
                    };
                    if (d.actionType == ActionType.HttpGet)
                    {
                        item.ActionKind = ActionKind.HttpGet;
                        item.UrlSuffix = d.url;
                    }
                    else if (d.actionType == ActionType.HttpPost)
                    {
                        item.ActionKind = ActionKind.HttpPost;
                        item.UrlSuffix = d.url;
                        item.RequestBody = d.body;
                    }
                    else if (d.actionType == ActionType.AudioFile)
                    {
                        item.ActionKind = ActionKind.AudioBroadcast;
                        item.AudioKind = AudioKind.AudioFile;
                        // An unparsable or null url leaves fileGuid as Guid.Empty, which
                        // RefreshAudioFiles treats as no file chosen.
                        Guid.TryParse(d.url, out var fileGuid);
                        item.AudioFileGuid = fileGuid;
                        // 名称/缺失由调用方对照录音集补全
                    }
                    else if (d.actionType == ActionType.AudioSpeech)
                    {
                        item.ActionKind = ActionKind.AudioBroadcast;
                        item.AudioKind = AudioKind.TextToSpeech;
                        item.TtsText = d.body;
                    }
                    // Loaded actions start as already tested.
                    item.NeedTest = false;
                    item.PropertyChanged += OnItemPropertyChanged;
                    m_items.Add(item);
                }
                ResortItems();
            }

            // Clearing DataContext first unbinds the form from the old item before the new
            // selection is applied.
            m_selected = null;
            this.DataContext = null;

            var restored = preservedGuid != null
                ? m_items.FirstOrDefault(x => x.Guid == preservedGuid.Value)
                : null;
            // Falls back to the first item when the previous one is gone or nothing was selected.
            m_listBox.SelectedItem = restored ?? m_items.FirstOrDefault();

            UpdatePane();
        }

        /// <summary>恢复到初始加载值，用于未保存时退出。</summary>
        public void Reset()
        {
            // The snapshot is cloned again so it stays untouched by the restored items' edits.
            ApplyLoadedItems(m_loadedItems.Select(x => x?.Clone()).ToList());
        }

        /// <summary>新建/修改的载荷（发给插件前转换为 ActionDataInfo）。</summary>
        public List<ActionDataInfo> BuildSavePayload()
        {
            // ToDictionary throws if the snapshot holds two entries with the same guid.
            var loaded = m_loadedItems.ToDictionary(x => x.guid);
            // Returns items that are new, meaning their guid is not in the snapshot, or whose
            // content differs from their snapshot entry according to ContentEquals.
            return m_items
                .Select(ToActionDataInfo)
                .Where(x => !loaded.TryGetValue(x.guid, out var old) || !x.ContentEquals(old))
                .ToList();
        }

        /// <summary>
        /// Maps the form model back to the wire model. Any kind other than HttpGet or HttpPost is
        /// mapped by AudioKind: a recording gives AudioFile with the file Guid in url (null when
        /// empty), and text-to-speech gives AudioSpeech with the text in body and no url.
        /// </summary>
        internal static ActionDataInfo ToActionDataInfo(ActionItem x)
        {
            return new ActionDataInfo()
            {
                guid = x.Guid,
                ts = x.Ts,
                buildin = x.Buildin,
                name = x.Name,
                desc = x.Description,
                icon = x.Icon,
                actionType = x.ActionKind == ActionKind.HttpGet ? ActionType.HttpGet
                    : (x.ActionKind == ActionKind.HttpPost ? ActionType.HttpPost
                    : (x.AudioKind == AudioKind.AudioFile ? ActionType.AudioFile : ActionType.AudioSpeech)),
                url = x.ActionKind == ActionKind.HttpPost ? x.UrlSuffix
                    : x.ActionKind == ActionKind.AudioBroadcast && x.AudioKind == AudioKind.AudioFile ? (x.AudioFileGuid == Guid.Empty ? null : x.AudioFileGuid.ToString())
                    : x.ActionKind == ActionKind.AudioBroadcast ? null
                    : x.UrlSuffix,
                body = x.ActionKind == ActionKind.HttpPost ? x.RequestBody
                    : x.ActionKind == ActionKind.AudioBroadcast && x.AudioKind == AudioKind.TextToSpeech ? x.TtsText
                    : null,
                expected = x.Expected,
                cams = x.TestCameras,
            };
        }

        /// <summary>保存成功后刷新快照。</summary>
        public void ClearPending()
        {
            // The current items become the new snapshot, so the next BuildSavePayload only reports
            // later edits and Reset returns to this saved state.
            m_loadedItems = m_items.Select(ToActionDataInfo).ToList();
            m_pendingDelete.Clear();
            m_dirty = false;
        }

        /// <summary>删除列表（guid 以分号分隔）。</summary>
        public string BuildDeletePayload()
        {
            // Example: two pending deletes give "guid1;guid2". No deletes give an empty string.
            return string.Join(";", m_pendingDelete.Keys);
        }

        // ========== 列表按钮 ==========

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            // The creation time in milliseconds is the sort key, so ResortItems places a new user
            // action after the older ones.
            var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var item = new ActionItem()
            {
                Guid = Guid.NewGuid(),
                Ts = ts,
                Name = MakeUniqueName(string.Format(UIStrings.ActionMgr.Name.DefaultFormat, m_items.Count + 1)),
                Icon = DefaultIcon,
                ActionKind = ActionKind.HttpPost,
                AudioKind = AudioKind.AudioFile,
                Buildin = BuiltinKind.UserDefine,
            };
            // 默认选中 Alarm1.wav（无则首项；录音集为空则保留 Guid.Empty）
            var files = m_audioProvider?.Invoke();
            var defaultFile = files?.FirstOrDefault(f => string.Equals(f.Name, DefaultAudioName, StringComparison.OrdinalIgnoreCase))
                ?? files?.FirstOrDefault();
            if (defaultFile != null)
            {
                item.AudioFileGuid = defaultFile.Guid;
                item.AudioFileName = defaultFile.Name;
            }
            // A new action must be tested before NeedTest clears. The test callback in OnTestClick
            // clears it.
            item.NeedTest = true;
            item.PropertyChanged += OnItemPropertyChanged;
            // Validated before it is added, so the duplicate check compares it against the
            // existing items only.
            ValidateName(item);
            m_items.Add(item);
            ResortItems();

            m_listBox.SelectedItem = item;
            RaiseChanged();
        }

        /// <summary>
        /// Copies every selected action. The Buildin value is left at its default rather than
        /// copied from the source.
        /// </summary>
        private void OnDuplicateClick(object sender, RoutedEventArgs e)
        {
            var items = m_listBox.SelectedItems.Cast<ActionItem>().ToList();
            if (items.Count == 0)
            {
                return;
            }

            // Adding i to one timestamp gives each copy a distinct Ts, so the copies sort in
            // selection order after the existing items.
            var baseTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ActionItem last = null;
            for (int i = 0; i < items.Count; i++)
            {
                var src = items[i];
                var item = new ActionItem()
                {
                    Guid = Guid.NewGuid(),
                    Ts = baseTs + i,
                    Name = MakeUniqueName(src.Name + UIStrings.ActionPreset.Name.DuplicateSuffix),
                    Icon = src.Icon,
                    Description = src.Description,
                    ActionKind = src.ActionKind,
                    UrlSuffix = src.UrlSuffix,
                    RequestBody = src.RequestBody,
                    AudioKind = src.AudioKind,
                    AudioFileGuid = src.AudioFileGuid,
                    AudioFileName = src.AudioFileName,
                    TtsText = src.TtsText,
                    TestCameras = src.TestCameras,
                    TestCamerasDisplay = src.TestCamerasDisplay,
                    TestCamerasCnt = src.TestCamerasCnt,
                };
                item.PropertyChanged += OnItemPropertyChanged;
                ValidateName(item);
                m_items.Add(item);
                last = item;
            }

            // Only the last copy stays selected, so the form shows it.
            if (last != null)
            {
                ResortItems();
                m_listBox.SelectedItems.Clear();
                m_listBox.SelectedItem = last;
            }
            RaiseChanged();
        }

        /// <summary>
        /// Removes the selected actions that are neither locked nor used by a preset. Removed
        /// actions are moved to the pending-delete map rather than deleted at once.
        /// </summary>
        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            var items = m_listBox.SelectedItems.Cast<ActionItem>().ToList();
            if (items.Count == 0)
            {
                return;
            }

            var removable = GetRemovable(items);
            int removedIndex = -1;
            if (removable.Count > 0)
            {
                // Example: removing items at indices 3 and 5 gives minIndex 3 and removedIndex 2.
                // After removal, selection moves to the item just above the first removed one.
                // Removing index 0 keeps selection at index 0.
                var minIndex = removable.Select(r => m_items.IndexOf(r)).Where(i => i >= 0).DefaultIfEmpty(-1).Min();
                if (minIndex >= 0)
                {
                    removedIndex = (minIndex > 0) ? (minIndex - 1) : 0;
                }
            }
            // When nothing can be removed, a message explains why. The wording depends on whether
            // one item or several were selected.
            if (removable.Count == 0)
            {
                var msg = UIStrings.ActionMgr.Confirm.InUseByPreset;
                if (items.Count != 1)
                {
                    msg = UIStrings.ActionMgr.Confirm.MultiInUse;
                }
                CustomMessageBox.Show(msg, UIStrings.ActionMgr.Confirm.DeleteAction,
                    CustomMessageBoxButton.OK);
                return;
            }

            if (removable.Count > 0)
            {
                // When only some items are removable, the user must confirm before any of them are
                // removed.
                if ((removable.Count < items.Count) &&
                    CustomMessageBox.Show(UIStrings.ActionMgr.Confirm.PartialDelete,
                                    UIStrings.ActionMgr.Confirm.DeleteAction, CustomMessageBoxButton.DelCancel) != MessageBoxResult.OK)
                {
                    return;
                }
                foreach (var item in removable)
                {
                    item.PropertyChanged -= OnItemPropertyChanged;
                    m_items.Remove(item);
                    m_pendingDelete[item.Guid] = item;
                }
                
                if (m_items.Count > 0)
                {
                    m_listBox.SelectedItems.Clear();
                    // The index is clamped to the new last item in case the removed items were at
                    // the end of the list.
                    m_listBox.SelectedItem = m_items[Math.Min((removedIndex < 0) ? 0 : removedIndex, m_items.Count - 1)];
                }
                RaiseChanged();
            }
        }

        // ========== 右侧表单交互 ==========
        private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The form edits only a single selection. With several items selected, DataContext
            // becomes null and UpdatePane shows the multi-select hint.
            m_selected = (m_listBox.SelectedItems.Count == 1) ? (m_listBox.SelectedItem as ActionItem) : null;
            this.DataContext = m_selected;
            UpdatePane();
        }

        private void OnEditFormSizeChanged(object sender, SizeChangedEventArgs e)
        {
            double vScrollBar = SystemParameters.VerticalScrollBarWidth + 2;
            // Example: a 900-wide pane with a 17-wide scrollbar gives 881. The width never drops
            // below 708.
            double newWidth = Math.Max(708, e.NewSize.Width - vScrollBar);
            m_formGrid.Width = newWidth;
        }

        private void OnIconPickerClick(object sender, RoutedEventArgs e)
        {
            if (m_selected == null)
            {
                return;
            }
            IconPickerPopup.Show(m_iconBtn, m_selected.Icon ?? DefaultIcon,
                picked => { m_selected.Icon = picked; });
        }

        private void OnActionTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((m_selected == null) || m_syncingUiState)
            {
                return;
            }
            // Switching to an HTTP type requires a new test. Leaving audio broadcast also drops
            // test cameras invalid for the new type and raises ActionTypeChanged with the item's
            // Guid.
            if ((m_actionTypeBox.SelectedItem as ComboBoxItem)?.Tag is ActionKind kind)
            {
                var oldAudio = m_selected.IsAudioBroadcast;
                m_selected.ActionKind = kind;
                if (m_selected.IsHttp)
                {
                    m_selected.NeedTest = true; // 测试相关属性变更，需要重新测试
                    if (oldAudio)
                    {
                        FilterTestCamerasToValid(m_selected);
                        ActionTypeChanged?.Invoke(m_selected.Guid);
                    }
                }
                // Does nothing unless the item is now a recording broadcast with no file chosen.
                EnsureDefaultAudioFile(m_selected); // 切到录音动作时补默认录音
            }
        }

        private void FilterTestCamerasToValid(ActionItem item)
        {
            if (string.IsNullOrWhiteSpace(item.TestCameras))
            {
                return;
            }
            // Converts the item to its wire form so EntityMonitor can judge which cameras fit the
            // current action type.
            var info = ToActionDataInfo(item);
            var validCams = Global.EntityMonitor?.GetValidCamerasOrdered(info)?.ToList() ?? new List<Camera>();
            var validIds = new HashSet<Guid>(validCams.Select(c => c.Guid));
            // Example: "a;b;c" with only a valid becomes "a". Unparsable ids are dropped, and the
            // original order is kept.
            var newIds = item.TestCameras.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(s => Guid.TryParse(s, out var g) && validIds.Contains(g)).ToList();
            item.TestCameras = string.Join(";", newIds);
            var cams = Global.EntityMonitor.GetDisplay(item.TestCameras);
            item.TestCamerasCnt = cams.Item2;
            item.TestCamerasDisplay = cams.Item1;
        }

        private void OnAudioTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((m_selected == null) || m_syncingUiState)
            {
                return;
            }
            if ((m_audioTypeBox.SelectedItem as ComboBoxItem)?.Tag is AudioKind kind)
            {
                m_selected.AudioKind = kind;
                EnsureDefaultAudioFile(m_selected);
            }
        }

        /// <summary>若当前为录音播报且尚未选择录音文件，则默认选中 Alarm1.wav（无则首项）。</summary>
        private void EnsureDefaultAudioFile(ActionItem item)
        {
            // An existing choice is never replaced, including one that points at a missing file.
            if (!item.IsAudioFile || (item.AudioFileGuid != Guid.Empty))
            {
                return;
            }

            var files = m_audioProvider?.Invoke();
            // A case-insensitive name match wins. Otherwise the first file is used, and an empty
            // or null set leaves the Guid empty.
            var defaultFile = files?.FirstOrDefault(f => string.Equals(f.Name, DefaultAudioName, StringComparison.OrdinalIgnoreCase))
                ?? files?.FirstOrDefault();
            if (defaultFile != null)
            {
                item.AudioFileGuid = defaultFile.Guid;
                item.AudioFileName = defaultFile.Name;
            }
        }

        private void OnAudioFileChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((m_selected == null) || m_syncingUiState)
            {
                return;
            }
            // The Guid itself reaches the item through the combo box's SelectedValue binding in
            // the markup. This handler adds the name and clears the missing flag.
            if (m_audioFileBox.SelectedItem is AudioFile f)
            {
                m_selected.AudioFileMissing = false;
                m_selected.AudioFileName = f.Name;
            }
        }

        private async void OnCameraSelectClick(object sender, RoutedEventArgs e)
        {
            if (m_selected == null)
            {
                return;
            }
            // Audio broadcasts pass true so the camera picker can offer cameras suited to audio.
            bool forAudio = m_selected.ActionKind == ActionKind.AudioBroadcast;
            var selected = await Common.Common.GetCameras(Global.Workspace, forAudio);
            // A cancelled or empty pick leaves the current test cameras unchanged.
            if ((selected == null) || (selected.Count <= 0))
            {
                return;
            }
            // Stores the ids and names as ";"-joined strings in pick order, matching the format
            // GetDisplay reads back.
            m_selected.TestCameras = string.Join(";", selected.Select(x => x.Guid.ToString()));
            m_selected.TestCamerasCnt = selected.Count;
            m_selected.TestCamerasDisplay = string.Join(";", selected.Select(x => x.Name));
        }

        private void OnTestCamsClearClicked(object sender, RoutedEventArgs e)
        {
            if (m_selected == null)
            {
                return;
            }
            m_selected.TestCameras = string.Empty;
            m_selected.TestCamerasCnt = 0;
            m_selected.TestCamerasDisplay = string.Empty;
        }

        /// <summary>测试当前表单动作（载荷包含含未保存的动作）。</summary>
        private void OnTestClick(object sender, RoutedEventArgs e)
        {
            if (m_selected == null)
            {
                return;
            }
            // The button is disabled with "testing" text until the host invokes the callback.
            // ClearValue then restores IsEnabled to its binding or default value.
            var btn = m_testBtn;
            var original = btn.Content;
            btn.IsEnabled = false;
            btn.Content = UIStrings.Common.Button.Testing;
            // The item is captured so the result applies to the tested action even if the
            // selection changes meanwhile.
            var tested = m_selected;
            var item = ToActionDataInfo(tested);
            // GetCamGuids converts the stored camera string before it is sent.
            item.cams = Global.EntityMonitor.GetCamGuids(item.cams);
            var data = new TestActionData()
            {
                item = item,
            };
            TestActionRequested?.Invoke(data, tested.Icon, (result) =>
            {
                btn.Content = original;
                btn.ClearValue(IsEnabledProperty);
                // One camera reporting success is enough to clear NeedTest of the action that was
                // tested, even when another one is selected by now.
                if (result?.results?.Any(x => (x.status == StatusValue.ExecSuccess)) == true)
                {
                    tested.NeedTest = false;
                }
            });
        }

        /// <summary>将当前动作保存为预设：带上动作的相机选项后上抛给宿主弹窗。</summary>
        private void OnSaveAsPresetClick(object sender, RoutedEventArgs e)
        {
            if (m_selected == null)
            {
                return;
            }
            // The host receives the current item and its camera strings and opens the preset
            // dialog.
            SaveAsPresetRequested?.Invoke(m_selected, m_selected.TestCameras, m_selected.TestCamerasDisplay);
        }

        // ========== 列表/校验辅助 ==========

        private void OnItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Derived and display-only properties are ignored, so validation, test state,
            // missing-file flags and camera display text never mark the list dirty. NameError set
            // by ValidateName is in this list, so re-validation does not loop back here.
            if (e.PropertyName is
                nameof(ActionItem.NameError)
                or nameof(ActionItem.NeedTest)
                or nameof(ActionItem.HasError)
                or nameof(ActionItem.ErrorSummary)
                or nameof(ActionItem.HasAudioFile)
                or nameof(ActionItem.CanTest)
                or nameof(ActionItem.SelectCamerasText)
                or nameof(ActionItem.AudioFileName)
                or nameof(ActionItem.AudioFileMissing)
                or nameof(ActionItem.IsAudioBroadcast)
                or nameof(ActionItem.TestCamerasDisplay)
                or nameof(ActionItem.ShowLockButton)
                or nameof(ActionItem.IsHttp)
                or nameof(ActionItem.IsHttpPost)
                or nameof(ActionItem.IsAudioFile)
                or nameof(ActionItem.IsTts))
            {
                return;
            }
            if ((sender is ActionItem item) && (e.PropertyName == nameof(ActionItem.Name)))
            {
                // Only the renamed item is re-validated for emptiness, length and duplication.
                ValidateName(item);
            }
            RaiseChanged();
        }

        private void UpdatePane()
        {
            var selectedCount = m_listBox.SelectedItems.Count;
            // The form shows only when exactly one item is selected and bound. Otherwise the hint
            // shows the empty text or the multi-select count.
            var hasSelected = (selectedCount == 1) && (m_selected != null);
            m_emptyHint.Content = (selectedCount > 1)
                ? string.Format(UIStrings.ActionMgr.Hint.MultiSelectFormat, selectedCount)
                : UIStrings.ActionMgr.Hint.Empty;
            m_emptyHint.Visibility = hasSelected ? Visibility.Collapsed : Visibility.Visible;
            m_editForm.Visibility = hasSelected ? Visibility.Visible : Visibility.Collapsed;
            m_duplicateBtn.IsEnabled = selectedCount > 0;
            // Delete is enabled if any selected item is unlocked. Preset use is checked only on
            // click, in GetRemovable.
            m_deleteBtn.IsEnabled = HasRemovableInSelection();
            if (hasSelected)
            {
                // Syncing the combos to the item raises SelectionChanged, and the flag stops those
                // handlers from writing back or setting NeedTest.
                m_syncingUiState = true;
                try
                {
                    SelectComboByTag(m_actionTypeBox, m_selected.ActionKind);
                    SelectComboByTag(m_audioTypeBox, m_selected.AudioKind);
                    RefreshAudioFiles();
                }
                finally
                {
                    m_syncingUiState = false;
                }
            }
        }

        /// <summary>判断当前多选中是否存在可删除项（未锁定的项）。</summary>
        private bool HasRemovableInSelection()
        {
            if (m_listBox.SelectedItems.Count == 0)
            {
                return false;
            }
            return m_listBox.SelectedItems.Cast<ActionItem>().Any(
                item => !item.ShowLockButton);
        }

        private List<ActionItem> GetRemovable(IEnumerable<ActionItem> items)
        {
            // An unset provider or null result counts as no presets, so only the lock prevents
            // removal.
            var presets = m_presetProvider?.Invoke() ?? Array.Empty<ActionPreset>();
            return items.Where(p => !p.ShowLockButton && !presets.Any(x => x.ActionId == p.Guid)).ToList();
        }

        /// <summary>
        /// Sets NameError to null when the name is valid. Names are compared case-sensitively, and
        /// the item itself is skipped when checking for duplicates.
        /// </summary>
        private void ValidateName(ActionItem item)
        {
            if (string.IsNullOrWhiteSpace(item.Name))
            {
                item.NameError = UIStrings.ActionMgr.Error.NameEmpty;
                return;
            }
            if (item.Name.Length > MaxNameLength)
            {
                item.NameError = string.Format(UIStrings.ActionMgr.Error.NameTooLongFormat, MaxNameLength);
                return;
            }
            var duplicated = m_items.Any(x => !ReferenceEquals(x, item) && string.Equals(x.Name, item.Name, StringComparison.Ordinal));
            item.NameError = duplicated ? UIStrings.ActionMgr.Error.NameDuplicate : null;
        }

        /// <summary>
        /// Example: if "Copy" is taken, tries "Copy(2)", then "Copy(3)", until a free name is
        /// found. The result is cut to the name limit.
        /// </summary>
        private string MakeUniqueName(string baseName)
        {
            var exist = new HashSet<string>(m_items.Select(x => x.Name), StringComparer.Ordinal);
            if (!exist.Contains(baseName))
            {
                return Truncate(baseName, MaxNameLength);
            }
            for (int i = 2; ; i++)
            {
                var candidate = $"{baseName}({i})";
                if (!exist.Contains(candidate))
                {
                    return Truncate(candidate, MaxNameLength);
                }
            }
        }

        private static string Truncate(string s, int max)
        {
            // A null or empty string, or a non-positive limit, gives an empty string.
            if (string.IsNullOrEmpty(s) || (max <= 0))
            {
                return string.Empty;
            }
            return (s.Length > max) ? s.Substring(0, max) : s;
        }

        private void ResortItems()
        {
            // Builtin actions come first, ordered by name ignoring case. User actions follow in
            // ascending Ts order, meaning creation order. Example: [U ts5, B "b", B "A", U ts3]
            // becomes [B "A", B "b", U ts3, U ts5].
            var sorted = m_items
                .OrderByDescending(x => x.Buildin == BuiltinKind.Builtin)
                .ThenBy(x => (x.Buildin == BuiltinKind.Builtin) ? (x.Name ?? string.Empty) : string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => (x.Buildin == BuiltinKind.Builtin) ? long.MaxValue : x.Ts)
                .ToList();
            // Each item is moved into its target slot one by one, so the ObservableCollection
            // raises Move notifications instead of a reset.
            for (int i = 0; i < sorted.Count; i++)
            {
                var currIndex = m_items.IndexOf(sorted[i]);
                if (currIndex != i)
                {
                    m_items.Move(currIndex, i);
                }
            }
        }

        private void RaiseChanged()
        {
            // Every content edit goes through here. The host checks IsChanged to decide whether
            // saving is enabled.
            m_dirty = true;
            DataChanged?.Invoke();
        }

        private static void SelectComboByTag<T>(ComboBox box, T tag)
        {
            // If no item's Tag equals the value, the combo box keeps its current selection.
            foreach (var o in box.Items)
            {
                if ((o is ComboBoxItem item) && Equals(item.Tag, tag))
                {
                    box.SelectedItem = item;
                    return;
                }
            }
        }
    }
}
