/*
 * A WPF editor for a list of action presets, each with a name, an action id and a
 * semicolon-separated string of camera GUIDs. Load keeps cloned PresetDataInfo records as a
 * baseline and builds ActionPreset view items whose PropertyChanged events mark the control dirty
 * and raise DataChanged. For saving, BuildSavePayload returns only presets that are new or differ
 * from the baseline, and BuildDeletePayload lists removed GUIDs; ClearPending then makes the
 * current list the new baseline, while Reset rebuilds from it. The host supplies the action list
 * through RefreshPresetActions and a resolver through SetActionResolver, which camera filtering,
 * camera picking and testing need. The m_syncingActionData flag keeps programmatic
 * action-selection updates from counting as user edits.
 */
using Genetec.Sdk.Entities;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SmartSearch.Plugin.Client.CustomConfig
{
    public partial class ActionPresetControl : UserControl
    {
        /// <summary>
        /// Used for an action option whose icon is null, empty or whitespace.
        /// </summary>
        private const string DefaultIcon = "Icons/1_like.png";
        /// <summary>
        /// Applied both as the name box's MaxLength and in ValidateName and MakeUniqueName, so
        /// typed and generated names share one limit.
        /// </summary>
        private const int MaxNameLength = 128;

        public event Action DataChanged;
        /// <summary>
        /// The last argument is a callback the handler invokes with the result; it restores the
        /// Test button and may clear the preset's NeedTest flag.
        /// </summary>
        public event Action<TestActionData, string, Action<TestActionResponse>> TestActionRequested;

        /// <summary>
        /// True after any RaiseChanged or while deletions are pending; Load, Reset and ClearPending
        /// make it false again.
        /// </summary>
        public bool IsChanged() => m_dirty || m_pendingDelete.Count > 0;
        public IReadOnlyList<ActionPreset> Items => m_items;

        private readonly ObservableCollection<ActionPreset> m_items = new ObservableCollection<ActionPreset>();
        private readonly ObservableCollection<ActionOption> m_actions = new ObservableCollection<ActionOption>();
        /// <summary>
        /// Keyed by GUID, so a preset can appear here only once.
        /// </summary>
        private readonly Dictionary<Guid, ActionPreset> m_pendingDelete = new Dictionary<Guid, ActionPreset>();
        /// <summary>
        /// Baseline snapshot from the last Load or ClearPending; BuildSavePayload compares against
        /// it and Reset restores from it.
        /// </summary>
        private List<PresetDataInfo> m_loadedItems = new List<PresetDataInfo>();
        private Func<Guid, ActionItem> m_actionResolver;
        private bool m_dirty = false;
        /// <summary>
        /// Set while code, not the user, changes the action box or a preset's
        /// ActionId/ActionMissing, so the change handlers ignore those updates.
        /// </summary>
        private bool m_syncingActionData;
        /// <summary>
        /// Non-null only when exactly one list item is selected; it is also the DataContext the
        /// edit form binds to.
        /// </summary>
        private ActionPreset m_selected;

        public ActionPresetControl()
        {
            InitializeComponent();

            m_listBox.ItemsSource = m_items;
            m_actionBox.ItemsSource = m_actions;
            // Wired here: the markup compiler connects no handler to an event of a control from
            // this assembly.
            m_camerasBox.ClearClicked += OnCamerasClearClicked;
            m_nameBox.MaxLength = MaxNameLength;

            // Nothing is selected yet, so this shows the empty hint and disables Duplicate and
            // Delete.
            UpdatePane();
        }

        public void SetActionResolver(Func<Guid, ActionItem> resolver)
        {
            m_actionResolver = resolver;
        }

        /// <summary>
        /// Rebuilds the action options, sorted case-insensitively by name with null names sorting
        /// as empty, then checks every preset against the new list. A preset whose action is gone
        /// has its ActionId cleared and is marked missing. DataChanged fires once, and only if some
        /// preset actually changed.
        /// </summary>
        public void RefreshPresetActions(IEnumerable<ActionItem> actions)
        {
            bool changed = false;
            m_syncingActionData = true;

            try
            {
                m_actions.Clear();

                if (actions != null)
                {
                    var ordered = actions.OrderBy(x => x.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase);
                    foreach (var action in ordered)
                    {
                        m_actions.Add(new ActionOption
                        {
                            Guid = action.Guid,
                            Name = action.Name,
                            Icon = string.IsNullOrWhiteSpace(action.Icon) ? DefaultIcon : action.Icon
                        });
                    }
                }

                m_actionBox.ItemsSource = m_actions;

                // While the flag is set, the ActionId/ActionMissing notifications from
                // SyncPresetAction are ignored, so the change is reported once through the changed
                // flag instead.
                foreach (var item in m_items)
                {
                    changed |= SyncPresetAction(item);
                }

                UpdateActionSelection();
            }
            finally
            {
                m_syncingActionData = false;
            }

            if (changed)
            {
                RaiseChanged();
            }
        }

        // ========== External interface (Load / Save) ==========

        /// <summary>Load preset data (call in LoadConfig)</summary>
        public void Load(List<PresetDataInfo> list)
        {
            // A null list loads as empty; the stored clones become the baseline for diffs and
            // Reset.
            m_loadedItems = list?.Select(x => x?.Clone()).ToList() ?? new List<PresetDataInfo>();
            ApplyLoadedItems(m_loadedItems);
        }

        private void ApplyLoadedItems(List<PresetDataInfo> list)
        {
            // Remembered by GUID because the item objects are rebuilt, so the same preset can be
            // reselected after a reload.
            var preservedGuid = m_selected?.Guid;

            foreach (var x in m_items)
            {
                // Detached first so the discarded items no longer mark the control dirty.
                x.PropertyChanged -= OnItemPropertyChanged;
            }
            m_items.Clear();
            m_pendingDelete.Clear();
            m_dirty = false;

            if (list != null)
            {
                foreach (var p in list)
                {
                    // Returns the display text and the camera count for the stored GUID string.
                    var (display, cnt) = Global.EntityMonitor.GetDisplay(p.cams);
                    var item = new ActionPreset
                    {
                        Guid = p.guid,
                        Ts = p.ts,
                        Name = p.name,
                        ActionId = p.actionId,
                        LinkCameras = p.cams,
                        LinkCamerasCnt = cnt,
                        LinkCamerasDisplay = display,
                    };
                    item.NeedTest = false;
                    item.PropertyChanged += OnItemPropertyChanged;
                    m_items.Add(item);
                }
                // Orders the presets by Ts, so the list order does not depend on the incoming
                // order.
                ResortItems();
            }

            // Cleared before reselecting, so nothing points at a discarded item if no selection
            // event follows (for example with an empty list); UpdatePane below refreshes the pane
            // either way.
            m_selected = null;
            this.DataContext = null;
            var keep = preservedGuid != null
                ? m_items.FirstOrDefault(x => x.Guid == preservedGuid.Value)
                : null;
            m_listBox.SelectedItem = keep ?? m_items.FirstOrDefault();
            UpdatePane();
        }

        /// <summary>Build list to be saved (call in SaveConfig)</summary>
        public List<PresetDataInfo> BuildSavePayload()
        {
            // ToDictionary throws if the baseline holds a GUID twice. For example, with loaded A
            // and B, A renamed and C added, the payload is A and C; an unchanged B is left out,
            // and deleted presets go only through BuildDeletePayload.
            var loaded = m_loadedItems.ToDictionary(x => x.guid);
            return m_items.Select(x => new PresetDataInfo
            {
                guid = x.Guid,
                ts = x.Ts,
                name = x.Name,
                actionId = x.ActionId,
                cams = x.LinkCameras
            }).Where(x => !loaded.TryGetValue(x.guid, out var old) || !x.ContentEquals(old)).ToList();
        }

        /// <summary>Build delete guid string (call in SaveConfig)</summary>
        public string BuildDeletePayload()
        {
            // For example "g1;g2"; with no pending deletes the result is an empty string.
            return string.Join(";", m_pendingDelete.Keys.Select(x => x.ToString()));
        }

        /// <summary>Clear pending status after save</summary>
        public void ClearPending()
        {
            // The current items become the baseline, so the next BuildSavePayload returns only
            // edits made after this save.
            m_loadedItems = m_items.Select(x => new PresetDataInfo
            {
                guid = x.Guid,
                ts = x.Ts,
                name = x.Name,
                actionId = x.ActionId,
                cams = x.LinkCameras
            }).Select(x => x.Clone()).ToList();
            m_pendingDelete.Clear();
            m_dirty = false;
        }

        /// <summary>Rollback to state after last Load</summary>
        public void Reset()
        {
            // Clones are passed so the baseline stays untouched and Reset can be repeated;
            // ApplyLoadedItems also drops pending deletes and the dirty flag.
            ApplyLoadedItems(m_loadedItems.Select(x => x?.Clone()).ToList());
        }

        #region events

        private void RaiseChanged()
        {
            // Stays set until Load, Reset or ClearPending.
            m_dirty = true;
            DataChanged?.Invoke();
        }

        #endregion

        #region action create

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The current time in milliseconds as Ts sorts the new preset last; the default name
            // uses count + 1 and is then made unique.
            var item = new ActionPreset { Guid = Guid.NewGuid(), Ts = ts, Name = MakeUniqueName(string.Format(UIStrings.ActionPreset.Name.DefaultFormat, m_items.Count + 1)) };
            
            item.PropertyChanged += OnItemPropertyChanged;
            // Runs before the Add; ValidateName skips the item itself by reference, so it is
            // checked only against the existing presets.
            ValidateName(item);
            m_items.Add(item);
            ResortItems();
            m_listBox.SelectedItem = item;
            RaiseChanged();
        }

        private void OnDuplicateClick(object sender, RoutedEventArgs e)
        {
            var srcs = m_listBox.SelectedItems.Cast<ActionPreset>().ToList();
            if (srcs.Count == 0) return;
            
            var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ActionPreset last = null;
            for (int i = 0; i < srcs.Count; i++)
            {
                var src = srcs[i];
                var item = new ActionPreset
                {
                    Guid = Guid.NewGuid(),
                    Ts = ts + i,
                    Name = MakeUniqueName(src.Name + UIStrings.ActionPreset.Name.DuplicateSuffix),
                    ActionId = src.ActionId,
                    ActionMissing = src.ActionMissing,
                    LinkCameras = src.LinkCameras,
                    LinkCamerasCnt = src.LinkCamerasCnt,
                    LinkCamerasDisplay = src.LinkCamerasDisplay
                };
                
                item.PropertyChanged += OnItemPropertyChanged;
                ValidateName(item);
                m_items.Add(item);
                last = item;
            }
            
            if (last != null)
            {
                ResortItems();
                // Only the last copy stays selected, so the edit pane opens on it.
                m_listBox.SelectedItems.Clear();
                m_listBox.SelectedItem = last;
            }

            RaiseChanged();
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            var items = m_listBox.SelectedItems.Cast<ActionPreset>().ToList();
            if (items.Count == 0) return;
            
            // The next selection is the item just before the first selected preset, or index 0.
            // For example, deleting C from [A,B,C,D] selects B; deleting A selects whatever
            // becomes first. The index is clamped after removal.
            int idx = -1;
            var firstVisible = items[0];
            if (firstVisible != null)
            {
                int i = m_items.IndexOf(firstVisible);
                if (i >= 0) idx = (i > 0) ? i - 1 : 0;
            }

            foreach (var item in items)
            {
                item.PropertyChanged -= OnItemPropertyChanged;
                m_items.Remove(item);
                // Kept here so BuildDeletePayload can report the GUID at save time.
                m_pendingDelete[item.Guid] = item;
            }

            if (m_items.Count > 0)
            {
                m_listBox.SelectedItems.Clear();
                m_listBox.SelectedItem = m_items[Math.Min(idx < 0 ? 0 : idx, m_items.Count - 1)];
            }

            RaiseChanged();
        }

        private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A multi-selection leaves m_selected null, so the pane shows the count hint instead
            // of the form.
            m_selected = (m_listBox.SelectedItems.Count == 1) ? m_listBox.SelectedItem as ActionPreset : null;
            this.DataContext = m_selected;
            UpdatePane();
        }

        private void OnEditFormSizeChanged(object sender, SizeChangedEventArgs e)
        {
            double scrollBarWidth = SystemParameters.VerticalScrollBarWidth + 2;
            // The form takes the available width minus the vertical scrollbar width plus 2, never
            // going below 708; for example 900 with a 17-wide scrollbar gives 881.
            double newWidth = Math.Max(708, e.NewSize.Width - scrollBarWidth);
            m_formGrid.Width = newWidth;
        }

        private void OnActionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made by UpdateActionSelection or RefreshPresetActions.
            if (m_selected == null || m_syncingActionData) return;

            if (m_actionBox.SelectedItem is ActionOption option)
            {
                m_selected.ActionMissing = false;
                m_selected.ActionId = option.Guid;
                // Choosing an action drops cameras that are not valid for it from every preset
                // that uses it.
                FilterLinkCamerasForAction(option.Guid);
            }
            else
            {
                m_selected.ActionMissing = false;
                // Clearing the combo box leaves the preset with no action.
                m_selected.ActionId = Guid.Empty;
            }
        }

        /// <summary>
        /// Does nothing if the resolver or the entity monitor gives nothing. For each preset using
        /// this action, entries that do not parse as GUIDs or are not valid cameras are dropped;
        /// for example "a;b;x" with x invalid becomes "a;b". The count and display text are
        /// recomputed only when the string actually changed.
        /// </summary>
        public void FilterLinkCamerasForAction(Guid actionGuid)
        {
            var action = m_actionResolver?.Invoke(actionGuid);
            if (action == null) return;

            var itemData = ActionMgrControl.ToActionDataInfo(action);
            var entMonitor = Global.EntityMonitor;

            var validCams = entMonitor?.GetValidCamerasOrdered(itemData)?.ToList();
            if (validCams == null) return;

            var validIds = new HashSet<Guid>(validCams.Select(c => c.Guid));

            foreach (var preset in m_items)
            {
                if (preset.ActionId != actionGuid || string.IsNullOrWhiteSpace(preset.LinkCameras))
                    continue;

                var keep = preset.LinkCameras
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(s => Guid.TryParse(s, out var g) && validIds.Contains(g))
                    .ToList();

                var oldVal = preset.LinkCameras;
                preset.LinkCameras = string.Join(";", keep);
                if (preset.LinkCameras != oldVal)
                {
                    var (display, cnt) = Global.EntityMonitor.GetDisplay(preset.LinkCameras);
                    preset.LinkCamerasCnt = cnt;
                    preset.LinkCamerasDisplay = display;
                }
            }
        }

        private async void OnCameraSelectClick(object sender, RoutedEventArgs e)
        {
            if (m_selected == null) return;

            var action = m_actionResolver?.Invoke(m_selected.ActionId);
            // Audio-broadcast actions ask the camera picker for a different camera set.
            var isBroadcast = (action != null) && (action.ActionKind == ActionKind.AudioBroadcast);

            var cams = await Common.Common.GetCameras(Global.Workspace, isBroadcast);

            // A null or empty pick keeps the current cameras; emptying them is done only through
            // the Clear button.
            if (cams != null && cams.Count > 0)
            {
                m_selected.LinkCameras = string.Join(";", cams.Select(c => c.Guid.ToString()));
                m_selected.LinkCamerasCnt = cams.Count;
                m_selected.LinkCamerasDisplay = string.Join(";", cams.Select(c => c.Name));
            }
        }

        private void OnCamerasClearClicked(object sender, RoutedEventArgs e)
        {
            if (m_selected == null) return;
            // All three camera fields are reset together so the count and display text match the
            // empty GUID string.
            m_selected.LinkCameras = string.Empty;
            m_selected.LinkCamerasCnt = 0;
            m_selected.LinkCamerasDisplay = string.Empty;
        }

        private void OnTestClick(object sender, RoutedEventArgs e)
        {
            if (m_selected == null) return;

            var action = m_actionResolver?.Invoke(m_selected.ActionId);
            // A test needs an action the resolver can find; without one the click does nothing.
            if (action == null) return;

            var itemData = ActionMgrControl.ToActionDataInfo(action);
            itemData.cams = Global.EntityMonitor.GetCamGuids(m_selected.LinkCameras);

            var data = new TestActionData { item = itemData };

            // Captured so the callback updates the preset that was tested, even if the selection
            // changes before the result arrives.
            var tested = m_selected;
            var btn = m_testBtn;
            var originalContent = btn.Content;
            btn.IsEnabled = false;
            btn.Content = UIStrings.Common.Button.Testing;

            TestActionRequested?.Invoke(data, action.Icon, (result) => {
                btn.Content = originalContent;
                // ClearValue removes the local false value, so any style or binding controls
                // IsEnabled again.
                btn.ClearValue(UIElement.IsEnabledProperty);

                // NeedTest is cleared only when there is at least one result and every result is
                // ExecSuccess.
                if (result?.results != null && result.results.Count > 0)
                {
                    if (result.results.All(x => x.status == StatusValue.ExecSuccess))
                    {
                        tested.NeedTest = false;
                    }
                }
            });
        }
        #endregion

        #region internal

        /// <summary>
        /// Display-only and derived properties never dirty the control. ActionId and ActionMissing
        /// are ignored only during programmatic sync, and every other property change marks it
        /// dirty.
        /// </summary>
        private void OnItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ActionPreset.NameError):
                case nameof(ActionPreset.HasAction):
                case nameof(ActionPreset.NeedTest):
                case nameof(ActionPreset.HasError):
                case nameof(ActionPreset.ErrorSummary):
                case nameof(ActionPreset.SelectCamerasText):
                case nameof(ActionPreset.LinkCamerasDisplay):
                    return;

                // Internal fix-ups (missing-action detection) must not dirty the dialog
                case nameof(ActionPreset.ActionId):
                case nameof(ActionPreset.ActionMissing):
                    if (m_syncingActionData) return;
                    break;
            }

            // ValidateName sets only the item passed to it, so the whole list is rechecked here.
            if (sender is ActionPreset && e.PropertyName == nameof(ActionPreset.Name))
            {
                // Every preset is revalidated, so one that shared the old name loses its duplicate
                // error.
                foreach (var preset in m_items)
                    ValidateName(preset);
            }
            RaiseChanged();
        }

        private void UpdatePane()
        {
            int selectedCount = m_listBox.SelectedItems.Count;
            bool singleSelected = selectedCount == 1 && m_selected != null;

            // With several items selected the hint shows their count; otherwise the plain empty
            // hint is shown.
            m_emptyHint.Content = selectedCount > 1
                ? string.Format(UIStrings.ActionPreset.Hint.MultiSelectFormat, selectedCount)
                : UIStrings.ActionPreset.Hint.Empty;

            m_emptyHint.Visibility = singleSelected ? Visibility.Collapsed : Visibility.Visible;
            m_editForm.Visibility = singleSelected ? Visibility.Visible : Visibility.Collapsed;
            m_duplicateBtn.IsEnabled = selectedCount > 0;
            m_deleteBtn.IsEnabled = selectedCount > 0;

            UpdateActionSelection();
        }

        private void UpdateActionSelection()
        {
            // The flag stops OnActionSelectionChanged from writing back. If the preset's ActionId
            // is not in the list, the box shows nothing and ActionId is kept.
            m_syncingActionData = true;
            try
            {
                m_actionBox.SelectedItem = m_selected == null
                    ? null
                    : m_actions.FirstOrDefault(x => x.Guid == m_selected.ActionId);
            }
            finally
            {
                m_syncingActionData = false;
            }
        }
        #endregion

        #region tools

        /// <summary>
        /// Checks run in order: empty or whitespace, longer than MaxNameLength, then a
        /// case-sensitive ordinal duplicate of another preset. Only the first failing check sets
        /// NameError, and a valid name sets it to null.
        /// </summary>
        private void ValidateName(ActionPreset item)
        {
            if (string.IsNullOrWhiteSpace(item.Name))
            {
                item.NameError = UIStrings.ActionPreset.Error.NameEmpty;
                return;
            }

            if (item.Name.Length > MaxNameLength)
            {
                item.NameError = string.Format(UIStrings.ActionPreset.Error.NameTooLongFormat, MaxNameLength);
                return;
            }

            bool dup = m_items.Any(x => !ReferenceEquals(x, item) && string.Equals(x.Name, item.Name, StringComparison.Ordinal));
            item.NameError = dup ? UIStrings.ActionPreset.Error.NameDuplicate : null;
        }

        private string MakeUniqueName(string baseName)
        {
            var existing = new HashSet<string>(m_items.Select(x => x.Name), StringComparer.Ordinal);
            // Names are cut to 128 characters before they are checked, and the base is cut so the
            // suffix fits. Example: "Door" taken gives "Door(2)".
            var name = Truncate(baseName, MaxNameLength);
            if (!existing.Contains(name)) return name;

            // Each attempt starts again from the original base, so "Door" goes to "Door(2)", then
            // "Door(3)", never "Door(2)(3)". A 128-character base becomes its first 125 characters
            // plus "(2)".
            for (int i = 2; ; i++)
            {
                var suffix = $"({i})";
                var candidate = Truncate(baseName, MaxNameLength - suffix.Length) + suffix;
                if (!existing.Contains(candidate)) return candidate;
            }
        }

        private static string Truncate(string s, int max)
        {
            // Null, empty or a non-positive limit gives an empty string.
            if (string.IsNullOrEmpty(s) || max <= 0) return string.Empty;
            return s.Length > max ? s.Substring(0, max) : s;
        }

        private void ResortItems()
        {
            // OrderBy is stable, so presets with equal Ts keep their current relative order.
            var ordered = m_items.OrderBy(x => x.Ts).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                int from = m_items.IndexOf(ordered[i]);
                // Moves items in place rather than clearing and re-adding, so the collection
                // raises move notifications and the item objects stay in the list.
                if (from != i) m_items.Move(from, i);
            }
        }

        /// <summary>
        /// Returns true only if it changed the preset. A preset with no action is left alone, so
        /// one already marked missing stays missing. A stale missing flag is cleared when the
        /// action exists. A missing action marks the preset and clears its ActionId.
        /// </summary>
        private bool SyncPresetAction(ActionPreset preset)
        {
            if (preset == null || preset.ActionId == Guid.Empty)
                return false;

            bool exists = m_actions.Any(x => x.Guid == preset.ActionId);
            if (exists)
            {
                if (preset.ActionMissing)
                {
                    preset.ActionMissing = false;
                    return true;
                }
                return false;
            }

            preset.ActionMissing = true;
            preset.ActionId = Guid.Empty;
            return true;
        }

        /// <summary>
        /// The name comes from the action's name made unique. The camera count is taken from the
        /// action's TestCamerasCnt rather than counted from camGuids.
        /// </summary>
        public void AddPresetFromAction(ActionItem src, string camGuids, string camDisplay)
        {
            if (src == null) return;
            var item = new ActionPreset
            {
                Guid = Guid.NewGuid(),
                Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Name = MakeUniqueName(src.Name),
                ActionId = src.Guid,
                LinkCameras = camGuids,
                LinkCamerasCnt = src.TestCamerasCnt,
                LinkCamerasDisplay = camDisplay
            };
            item.PropertyChanged += OnItemPropertyChanged;
            m_items.Add(item);
            ResortItems();
            m_listBox.SelectedItems.Clear();
            m_listBox.SelectedItem = item;
            RaiseChanged();
        }
        #endregion
        /// <summary>
        /// One entry in the action combo box; its Guid is matched against a preset's ActionId.
        /// </summary>
        private sealed class ActionOption
        {
            public Guid Guid { get; set; }
            public string Name { get; set; }
            public string Icon { get; set; }
        }
    }
}
