/*
 * Hosts two editing panels, one for custom actions and one for action presets, behind a pair of
 * radio-button tabs, and relays loading, change checks, validation, payload building and events to
 * both. Presets are shown with the actions they link to, so the preset panel is refreshed from the
 * action list after actions load, when the preset tab opens and through a resolver set up in the
 * constructor. LoadActions and LoadPresets may come in either order, and the shared loaded flag
 * decides which call does that refresh.
 */
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SmartSearch.Plugin.Client.CustomConfig
{
    public partial class ActionMgrTabs
    {
        /// <summary>
        /// Set by LoadActions and cleared by Reset, so LoadPresets knows whether there are action
        /// items to link presets against yet.
        /// </summary>
        private bool m_actionsLoaded = false;

        public ActionMgrTabs()
        {
            InitializeComponent();
            // Isolate RadioButton group so the pair's value doesn't interfere with other controls on RoleConfig.
            var groupName = "ActionMgrTabs_" + Guid.NewGuid().ToString("N");
            // The random name differs for each instance, so two of these controls in one window
            // don't uncheck each other's tabs.
            m_tabCustomActions.GroupName = groupName;
            m_tabActionPresets.GroupName = groupName;

            // Wire up save-as-preset flow
            m_actionMgrContent.SaveAsPresetRequested += OnSaveAsPresetRequested;
            // Let the preset panel resolve the current action per preset for info display.
            m_actionPresetsContent.SetActionResolver(guid =>
                m_actionMgrContent.Items.FirstOrDefault(x => x.Guid == guid));
            // When user changes action type, refresh linked cameras filter
            m_actionMgrContent.ActionTypeChanged += m_actionPresetsContent.FilterLinkCamerasForAction;

            // Default to custom action tab after the control tree is fully connected.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-added to the visual tree; unsubscribing
            // keeps that from overriding the user's tab choice.
            Loaded -= OnLoaded;
            // Only picks a default when no tab is checked yet, leaving any earlier selection in
            // place.
            if (!m_tabCustomActions.IsChecked.GetValueOrDefault() && !m_tabActionPresets.IsChecked.GetValueOrDefault())
                m_tabCustomActions.IsChecked = true;
        }

        private void OnTabChecked(object sender, RoutedEventArgs e)
        {
            // Checked can be raised before both content panels exist, while the control tree is
            // still being built, so nothing is toggled then.
            if (m_actionMgrContent == null || m_actionPresetsContent == null) return;
            // Any sender other than the custom-actions button counts as the presets tab.
            bool isCustomTab = sender == m_tabCustomActions;
            m_actionMgrContent.Visibility = isCustomTab ? Visibility.Visible : Visibility.Collapsed;
            m_actionPresetsContent.Visibility = isCustomTab ? Visibility.Collapsed : Visibility.Visible;
            if (!isCustomTab)
            {
                // Refresh linked actions each time user opens the preset tab
                m_actionPresetsContent.RefreshPresetActions(m_actionMgrContent.Items);
            }
        }

        private void OnSaveAsPresetRequested(ActionItem src, string camGuids, string camDisplay)
        {
            // The preset is added before the tab switch, so the refresh that OnTabChecked runs on
            // the preset tab already covers it.
            m_actionPresetsContent.AddPresetFromAction(src, camGuids, camDisplay);
            // Switch to preset tab to let user verify
            m_tabActionPresets.IsChecked = true;
        }

        public void SetAudioProvider(Func<IReadOnlyList<AudioFile>> provider)
        {
            m_actionMgrContent.SetAudioProvider(provider);
        }

        public void SetPresetProvider(Func<IReadOnlyList<ActionPreset>> provider)
        {
            m_actionMgrContent.SetPresetProvider(provider);
        }

        public void NotifyAudioFilesChanged()
        {
            m_actionMgrContent.RefreshAudioFiles();
        }

        public IReadOnlyList<ActionPreset> PresetItems => m_actionPresetsContent.Items;

        public IReadOnlyList<ActionItem> ActionItems => m_actionMgrContent.Items;

        public void LoadActions(List<ActionDataInfo> list)
        {
            m_actionMgrContent.Load(list);
            m_actionsLoaded = true;
            // Preset names resolve against action IDs; re-render now that both lists are known.
            m_actionPresetsContent.RefreshPresetActions(m_actionMgrContent.Items);
        }

        public void LoadPresets(List<PresetDataInfo> list)
        {
            m_actionPresetsContent.Load(list);
            // When actions are not loaded yet, the refresh is left to LoadActions, which always
            // runs it.
            if (m_actionsLoaded) m_actionPresetsContent.RefreshPresetActions(m_actionMgrContent.Items);
        }

        public bool IsChanged()
        {
            return m_actionMgrContent.IsChanged() || m_actionPresetsContent.IsChanged();
        }

        public string GetValidationError()
        {
            // The first item with an error is taken, and a blank ErrorSummary counts as no error.
            var actionError = m_actionMgrContent.Items.FirstOrDefault(x => x.HasError)?.ErrorSummary;
            var presetError = m_actionPresetsContent.Items.FirstOrDefault(x => x.HasError)?.ErrorSummary;
            // Returns a tab name rather than the message, checking the visible tab first: with the
            // preset tab open and errors in both panels, the presets tab name is returned; with no
            // errors, null.
            if (m_tabActionPresets.IsChecked.GetValueOrDefault())
            {
                if (!string.IsNullOrWhiteSpace(presetError)) return UIStrings.RoleConfig.Tab.ActionPresets;
                if (!string.IsNullOrWhiteSpace(actionError)) return UIStrings.RoleConfig.Tab.CustomActions;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(actionError)) return UIStrings.RoleConfig.Tab.CustomActions;
                if (!string.IsNullOrWhiteSpace(presetError)) return UIStrings.RoleConfig.Tab.ActionPresets;
            }
            return null;
        }

        public List<ActionDataInfo> BuildActionSavePayload() => m_actionMgrContent.BuildSavePayload();
        public string BuildActionDeletePayload() => m_actionMgrContent.BuildDeletePayload();

        public List<PresetDataInfo> BuildPresetSavePayload() => m_actionPresetsContent.BuildSavePayload();
        public string BuildPresetDeletePayload() => m_actionPresetsContent.BuildDeletePayload();

        public void ClearPending()
        {
            m_actionMgrContent.ClearPending();
            m_actionPresetsContent.ClearPending();
        }

        public void Reset()
        {
            // Cleared first, so a later LoadPresets does not refresh links against the emptied
            // action list before LoadActions runs again.
            m_actionsLoaded = false;
            m_actionMgrContent.Reset();
            m_actionPresetsContent.Reset();
        }

        public event Action DataChanged
        {
            // One handler subscribed here is attached to both panels, so it hears changes from
            // either; removing it needs the same delegate.
            add { m_actionMgrContent.DataChanged += value; m_actionPresetsContent.DataChanged += value; }
            remove { m_actionMgrContent.DataChanged -= value; m_actionPresetsContent.DataChanged -= value; }
        }

        public event Action<TestActionData, string, Action<TestActionResponse>> TestActionRequested
        {
            // Test requests from either panel reach the same handler with the panel's test data, a
            // string and a callback for the response.
            add { m_actionMgrContent.TestActionRequested += value; m_actionPresetsContent.TestActionRequested += value; }
            remove { m_actionMgrContent.TestActionRequested -= value; m_actionPresetsContent.TestActionRequested -= value; }
        }
    }
}
