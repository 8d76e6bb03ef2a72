/*
 * A WPF control that hosts a role's configuration tabs and sends each tab's actions to the role as
 * named commands through the engine's RequestManager. Events from the child controls become
 * SendRequest calls, which run on a worker task and hand each response back to the UI thread
 * through the Dispatcher. A one-second DispatcherTimer polls camera or upgrade status while one of
 * those two tabs is selected. Saving runs in two steps: BeforeSave validates, then Save snapshots
 * the pending edits into a SaveUploadPlan and uploads them, ending with update.role.config. That
 * request carries a millisecond timestamp, which OnRoleConfigurationChange uses to skip the echo
 * of its own upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace.Controls;
using Genetec.Sdk.Workspace.Services;
using Microsoft.Win32;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Controls;
using SmartSearch.Plugin.Common.Request;
using SmartSearch.Plugin.Common.Resources;

namespace SmartSearch.Plugin.Client.CustomConfig
{
    /// <summary>
    /// RoleConfigTabs.xaml 的交互逻辑
    /// </summary>
    public partial class RoleConfigTabs : UserControl
    {
        /// <summary>
        /// One logger is shared by every instance; GlobalLogger.Info and Debug write through it,
        /// and TraceError uses it directly.
        /// </summary>
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(RoleConfigTabs));
        private readonly IEngine m_engine;
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so OnPollTimerTick reads m_activeTab on
        /// the same thread that OnTabSelectionChanged writes it.
        /// </summary>
        private readonly DispatcherTimer m_pollTimer;
        /// <summary>
        /// Set by OnTabSelectionChanged and cleared on deactivation. BeforeSave also reads it to
        /// decide which tab's validation error is reported first.
        /// </summary>
        private ConfigTab m_activeTab = ConfigTab.None;
        /// <summary>
        /// Set on the UI thread when a polling request starts and cleared in the worker's finally
        /// block. While it is true, timer ticks send nothing.
        /// </summary>
        private bool m_polling = false;
        /// <summary>
        /// Unix milliseconds of the latest update.role.config sent. Change events whose Ts is at or
        /// below it are treated as echoes; 0 means nothing has been uploaded yet.
        /// </summary>
        private long m_lastRoleConfigUploadTs = 0;

        /// <summary>
        /// Target of every request. When it is null or offline, SendRequestAsync returns null and
        /// sends nothing.
        /// </summary>
        public Role Role { get; set; }

        public RoleConfigTabs(IEngine engine)
        {
            m_engine = engine;
            InitializeComponent();

            // Setup polling timer (default interval is seconds)
            m_pollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // The timer is created stopped. Only OnTabSelectionChanged starts it, for the two
            // camera tabs.
            m_pollTimer.Tick += OnPollTimerTick;

            // Subscribe to CameraAuthControl events
            m_cameraAuthControl.SetPasswordRequested += OnSetPasswordRequested;

            // Subscribe to CameraUpgradeControl events
            m_cameraUpgradeControl.CheckVersionRequested += OnCheckVersionRequested;
            m_cameraUpgradeControl.UpgradeRequested += OnUpgradeRequested;
            // The delegate reads ActionItems each time it is called, so the audio control always
            // sees the action tabs' current items rather than a copy taken at construction.
            m_audioFileControl.SetActionProvider(() => m_actionMgrTabs.ActionItems);
            m_audioFileControl.UploadRequested += OnAudioUploadRequested;
            m_audioFileControl.DeleteRequested += OnAudioDeleteRequested;
            // Changes to the audio file list are forwarded so the action tabs can refresh whatever
            // refers to audio files.
            m_audioFileControl.AudioFilesChanged += () => m_actionMgrTabs.NotifyAudioFilesChanged();
            m_actionMgrTabs.SetAudioProvider(() => m_audioFileControl.AudioFiles);
            m_actionMgrTabs.SetPresetProvider(() => m_actionMgrTabs.PresetItems);
            m_actionMgrTabs.TestActionRequested += OnTestActionRequested;
            // Both editable child controls report edits through OnDataChanged, which marks the
            // bound RoleConfig dirty.
            m_actionMgrTabs.DataChanged += OnDataChanged;
            m_pluginConfigControl.SyncUnifiedAuthRequested += OnSyncUnifiedAuthRequested;
            m_pluginConfigControl.DataChanged += OnDataChanged;

            // Entity.SpecificConfigurationChanged may be not triggered
            Global.EntityMonitor.RoleConfigChange += OnRoleConfigurationChange;
        }

        /// <summary>
        /// Returns true after showing one message box for the first validation error found, and
        /// false when both checked tabs validate. Only action management and plugin properties are
        /// validated. For example, with PluginProperties active and both tabs failing, the
        /// PluginProperties error is the one shown.
        /// </summary>
        public bool BeforeSave()
        {
            var validationErrors = new Dictionary<ConfigTab, string>
            {
                [ConfigTab.ActionManagement] = m_actionMgrTabs.GetValidationError(),
                [ConfigTab.PluginProperties] = m_pluginConfigControl.GetValidationError(),
            };

            var checkOrder = new List<ConfigTab>();
            // When the active tab is None or a tab without validation, no tab is put first and the
            // dictionary's keys decide the order.
            if (validationErrors.ContainsKey(m_activeTab))
            {
                checkOrder.Add(m_activeTab);
            }

            // Appends the remaining tabs and skips the one already placed first, so no tab is
            // checked twice.
            foreach (var tab in validationErrors.Keys)
            {
                if (!checkOrder.Contains(tab))
                {
                    checkOrder.Add(tab);
                }
            }

            foreach (var tab in checkOrder)
            {
                var error = validationErrors[tab];
                // A null or whitespace error string means the tab is valid.
                if (string.IsNullOrWhiteSpace(error))
                {
                    continue;
                }

                CustomMessageBox.Show(
                    string.Format(UIStrings.RoleConfig.Confirm.HasError, error),
                    UIStrings.RoleConfig.Confirm.SaveConfig,
                    CustomMessageBoxButton.OK);
                // Stops at the first error, so the user never gets more than one dialog per save
                // attempt.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns before any upload finishes. The plan is built on the calling thread, so edits
        /// made while SaveAsync runs are not part of this save. When the plan has no changes,
        /// nothing is sent and the upload timestamp is left alone.
        /// </summary>
        public void Save()
        {
            var plan = SaveUploadPlan.Create(this);
            if (!plan.HasChanges)
            {
                return;
            }

            _ = SaveAsync(plan);
        }

        /// <summary>
        /// Sends the list commands one after another, each awaited: preset deletes, action deletes,
        /// action saves, preset saves, then update.role.config. An exception in any list command
        /// skips the rest, including update.role.config. An offline role throws nothing: each send
        /// returns null, so the sequence runs through and the final null response triggers the
        /// rollback below.
        /// </summary>
        private async Task SaveAsync(SaveUploadPlan plan)
        {
            try
            {
                if (plan.PresetDeleteData != null)
                {
                    await SendRequestAsync("del.preset.data", plan.PresetDeleteData);
                }

                if (plan.ActionDeleteData != null)
                {
                    await SendRequestAsync("del.action.data", plan.ActionDeleteData);
                }

                if (plan.ActionSaveData != null)
                {
                    await SendRequestAsync("set.action.data", plan.ActionSaveData);
                }

                if (plan.PresetSaveData != null)
                {
                    await SendRequestAsync("set.preset.data", plan.PresetSaveData);
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "SaveAsync upload failed: " + ex.Message);
                NotifyService.Notify("Save upload failed: " + ex.Message);
                return;
            }

            // Kept so the timestamp can be restored if update.role.config gets no response.
            var previousUploadTs = m_lastRoleConfigUploadTs;
            // Recorded before the send, so a change event raised while the request is still
            // pending already compares against this upload's timestamp.
            m_lastRoleConfigUploadTs = plan.RoleConfigTs;
            GlobalLogger.Info(_logger, $"Send update.role.config ts:{plan.RoleConfigTs}");

            // ts is always sent. When only actions or presets changed, the payload carries nothing
            // but the timestamp, so the role still stamps its configuration.
            var payload = new UpdateRoleConfig
            {
                ts = plan.RoleConfigTs,
                voiceName = plan.HasVoiceChange ? plan.VoiceName : null,
            };
            if (plan.HasRoiChange)
            {
                // Tile count and refresh frequency are sent together, because the plan captures
                // both whenever the ROI is dirty.
                payload.tileShow = plan.TileShow;
                payload.refreshFrequency = plan.RefreshFrequency;
            }
            if (plan.HasVoiceChange)
            {
                payload.voiceName = plan.VoiceName;
            }

            RespBytes resp;
            try
            {
                resp = await SendRequestAsync("update.role.config", payload.Serialize());
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "SaveAsync update.role.config failed: " + ex.Message);
                NotifyService.Notify("Save upload failed: " + ex.Message);
                resp = null;
            }
            if (resp == null)
            {
                // A null response, for example when the role is offline, or a failed send rolls
                // the echo filter back so later server changes are not hidden behind a timestamp
                // that was never applied.
                m_lastRoleConfigUploadTs = previousUploadTs;
                return;
            }

            // Pending edits are cleared only after update.role.config answers, so an unanswered
            // save leaves them for the next attempt.
            if (plan.HasActionPresetChanges)
            {
                m_actionMgrTabs.ClearPending();
            }

            if (plan.HasRoiChange || plan.HasVoiceChange)
            {
                m_pluginConfigControl.ClearPending();
            }

            if (resp?.Value != null)
            {
                // The role replies with its configuration text, which is decoded as UTF-8 and
                // written back to the entity.
                Role.SpecificConfiguration = Encoding.UTF8.GetString(resp.Value);
            }
        }

        /// <summary>
        /// A snapshot of what one save must send. A null byte array means that command is skipped,
        /// and the two flags gate the ROI and voice fields of update.role.config.
        /// </summary>
        private sealed class SaveUploadPlan
        {
            public long RoleConfigTs { get; private set; }
            public byte[] ActionSaveData { get; private set; }
            public byte[] ActionDeleteData { get; private set; }
            public byte[] PresetSaveData { get; private set; }
            public byte[] PresetDeleteData { get; private set; }
            public bool HasRoiChange { get; private set; }
            public int TileShow { get; private set; }
            public RefreshFrequencyKind RefreshFrequency { get; private set; }
            public bool HasVoiceChange { get; private set; }
            public string VoiceName { get; private set; }

            /// <summary>
            /// True when any of the four list payloads exists. SaveAsync uses it to decide whether
            /// to clear the action tabs' pending state.
            /// </summary>
            public bool HasActionPresetChanges
            {
                get
                {
                    return ActionSaveData != null
                        || ActionDeleteData != null
                        || PresetSaveData != null
                        || PresetDeleteData != null;
                }
            }

            /// <summary>
            /// False means the save has nothing to upload, and Save returns without sending
            /// anything.
            /// </summary>
            public bool HasChanges
            {
                get { return HasActionPresetChanges || HasRoiChange || HasVoiceChange; }
            }

            public static SaveUploadPlan Create(RoleConfigTabs owner)
            {
                // The timestamp is taken from UtcNow in Unix milliseconds, so it matches the scale
                // of the Ts values the entity monitor reports and is compared against.
                var plan = new SaveUploadPlan
                {
                    RoleConfigTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };

                var actionList = owner.m_actionMgrTabs.BuildActionSavePayload();
                // An empty save list produces no payload, so set.action.data is not sent.
                if (actionList.Count > 0)
                {
                    plan.ActionSaveData = new SetActionData { list = actionList }.Serialize();
                }

                var deleteActionIds = owner.m_actionMgrTabs.BuildActionDeletePayload();
                // The delete payload is a single ids string, and an empty or null string means
                // nothing to delete.
                if (!string.IsNullOrEmpty(deleteActionIds))
                {
                    plan.ActionDeleteData = new DelActionData { ids = deleteActionIds }.Serialize();
                }

                var presetList = owner.m_actionMgrTabs.BuildPresetSavePayload();
                if (presetList.Count > 0)
                {
                    plan.PresetSaveData = new SetPresetData { list = presetList }.Serialize();
                }

                var deletePresetIds = owner.m_actionMgrTabs.BuildPresetDeletePayload();
                if (!string.IsNullOrEmpty(deletePresetIds))
                {
                    plan.PresetDeleteData = new DelPresetData { ids = deletePresetIds }.Serialize();
                }

                // TileShow and RefreshFrequency are read only while the ROI is dirty. Otherwise
                // they keep their defaults and are never sent.
                if (owner.m_pluginConfigControl.RoiDirty)
                {
                    plan.HasRoiChange = true;
                    plan.TileShow = owner.m_pluginConfigControl.TileShow;
                    plan.RefreshFrequency = owner.m_pluginConfigControl.RefreshFrequency;
                }

                if (owner.m_pluginConfigControl.VoiceDirty)
                {
                    plan.HasVoiceChange = true;
                    // A cleared voice becomes an empty string, which SaveAsync still sends; a null
                    // voiceName in the payload is what stands for an unchanged voice.
                    plan.VoiceName = owner.m_pluginConfigControl.VoiceName ?? string.Empty;
                }

                return plan;
            }
        }

        /// <summary>
        /// Does nothing while the control is hidden. Otherwise it drops any unsaved edits in the
        /// action and plugin controls by resetting them, then revalidates camera selections.
        /// </summary>
        public void Refresh()
        {
            GlobalLogger.Info(_logger, $"m_activeTab:{m_activeTab} IsVisible:{IsVisible}");
            if (!IsVisible) return;

            if (m_actionMgrTabs.IsChanged())
                m_actionMgrTabs.Reset();

            if (m_pluginConfigControl.IsChanged())
                m_pluginConfigControl.Reset();

            // Refresh camera options so newly added cameras become selectable
            // without requiring user action in AlarmProcess/ActionMgr controls.
            m_pluginConfigControl.ValidateCameraSelections();
        }

        /// <summary>
        /// Raised by the entity monitor when a role's configuration changes. The handler reloads
        /// the tabs only for timestamped changes newer than this control's last upload, and only
        /// while the control is visible.
        /// </summary>
        private void OnRoleConfigurationChange(object sender, EntityMonitorRoleConfigurationChangeEventArgs e)
        {
            GlobalLogger.Info(_logger, $"m_activeTab:{m_activeTab} IsVisible:{IsVisible} Data:{e.Data} Ts:{e.Ts}");

            // Ignore unrelated config changes
            if ((e.Data & RoleConfigurationChange.TsConfig) == 0)
            {
                return;
            }

            // Skip local optimistic updates echoed from our own upload response.
            if (e.Ts <= m_lastRoleConfigUploadTs)
            {
                // For example, after an upload stamped 1000, an event with Ts 1000 is this
                // control's own echo and is skipped, while a later change stamped 1500 goes on to
                // reload the tabs.
                return;
            }

            // A hidden control skips the reload; Activate(true) loads fresh data when the page is
            // shown again.
            if (!IsVisible) return;

            GlobalLogger.Info(_logger, "reset");
            // This event may be triggered on a background thread by EntityMonitor's Task.Run
            // All UI updates must be dispatched to the UI thread
            this.Dispatcher.Invoke(() =>
            {
                // Default tab is "Camera Authentication" (index 0)
                m_tabControl.SelectedIndex = 0;
                // Dispatcher.Invoke blocks the monitor's thread until these resets finish.
                // ResetAudioFile and ResetServerInfo only start requests, though, and their
                // results arrive later through their own callbacks.
                m_cameraAuthControl.Reset();
                m_cameraUpgradeControl.Reset();
                ResetAudioFile();
                ResetServerInfo();
                ApplyEntityMonitorCache();

                // Clear dirty flag — data comes from server response, not user edits
                var config = DataContext as RoleConfig;
                config?.ClearDirty();
            });
        }

        /// <summary>
        /// Activation reloads audio files, server info, and the cached actions and presets.
        /// Deactivation stops polling and resets every child control, which also discards unsaved
        /// edits.
        /// </summary>
        public void Activate(bool active)
        {
            GlobalLogger.Info(_logger, $"m_activeTab:{m_activeTab} IsVisible:{IsVisible}");
            if (active)
            {
                ResetAudioFile();
                ResetServerInfo();
                ApplyEntityMonitorCache();
                return;
            }

            // Clean up when leaving the page. The active tab is forgotten, so the tab shown on return
            // starts its polling again.
            m_activeTab = ConfigTab.None;
            // Stopping here keeps the timer from polling a page that is no longer shown.
            m_pollTimer.Stop();
            m_cameraAuthControl.Reset();
            m_cameraUpgradeControl.Reset();
            m_actionMgrTabs.Reset();
            m_pluginConfigControl.Reset();
        }

        // Handle tab selection changed - Start polling when switching to Camera Authentication or Upgrade Status tabs
        private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern match also guards the cast, so a sender of another type is ignored.
            if (!(sender is TabControl tabControl))
            {
                return;
            }

            // Filter out SelectionChanged events bubbling from child controls (DataGrid, ListBox, etc.)
            if (!ReferenceEquals(e.Source, tabControl))
            {
                return;
            }

            // This map follows the order of the tabs in the TabControl, so reordering or inserting
            // a tab means changing it. Any index not listed, including -1 when nothing is
            // selected, maps to None, which stops polling.
            ConfigTab newTab = (tabControl.SelectedIndex) switch
            {
                0 => ConfigTab.CameraAuth,
                1 => ConfigTab.CameraUpgrade,
                2 => ConfigTab.LprWatchList,
                3 => ConfigTab.AudioFiles,
                4 => ConfigTab.ActionManagement,
                5 => ConfigTab.PluginProperties,
                _ => ConfigTab.None,
            };
            GlobalLogger.Info(_logger, $"m_activeTab:{m_activeTab} newTab:{newTab}");
            // Selecting the tab that is already active sends no refresh request and leaves the
            // timer as it is.
            if (newTab == m_activeTab) return;

            m_activeTab = newTab;

            switch (m_activeTab)
            {
                case ConfigTab.CameraAuth:
                    // The auth view is cleared, a one-time refresh.cam.status request is sent with
                    // no callback, and the timer then fetches get.cam.status every second.
                    m_cameraAuthControl.ClearAuth();
                    SendRequest(UIStrings.RoleConfig.Tab.CameraAuth, "refresh.cam.status");
                    m_pollTimer.Start();
                    break;

                case ConfigTab.CameraUpgrade:
                    // Same pattern as the auth tab: refresh once, then poll get.upgrade.status
                    // every second.
                    m_cameraUpgradeControl.ResetCheckStatus();
                    SendRequest(UIStrings.RoleConfig.Tab.CameraUpgrade, "refresh.upgrade.status");
                    m_pollTimer.Start();
                    break;

                default:
                    // Every other tab, and None, stops polling, so no status requests go out while
                    // those tabs are shown.
                    m_pollTimer.Stop();
                    break;
            }
        }

        /// <summary>
        /// Polling timer tick event handler
        /// </summary>
        private void OnPollTimerTick(object sender, EventArgs e)
        {
            // Skips this tick while the previous poll is still in flight, so a slow role never has
            // several polls queued at once.
            if (m_polling)
            {
                GlobalLogger.Info(_logger, $"polling");
                return;
            }

            // Ticks that arrive after the tab has changed to a non-polling tab fall through and
            // send nothing.
            switch (m_activeTab)
            {
                case ConfigTab.CameraAuth:
                    SendRequest(
                        UIStrings.RoleConfig.Tab.CameraAuth,
                        "get.cam.status",
                        null,
                        onResponse: (resp) =>
                        {
                            // Parse response to get device list and update controls
                            if (resp != null)
                            {
                                // A null response, whether from an offline role or a failed send,
                                // leaves the last status shown instead of clearing it.
                                var devices = JsonMessage<GetCamStatus>.Deserialize(resp.Value);
                                m_cameraAuthControl.Update(devices);
                            }
                        },
                        polling: true);
                    break;

                case ConfigTab.CameraUpgrade:
                    SendRequest(
                        UIStrings.RoleConfig.Tab.CameraUpgrade,
                        "get.upgrade.status",
                        null,
                        onResponse: (resp) =>
                        {
                            if (resp != null)
                            {
                                var devices = JsonMessage<GetCamUpgrade>.Deserialize(resp.Value);
                                m_cameraUpgradeControl.Update(devices);
                            }
                        },
                        polling: true);
                    break;
            }
        }

        /// <summary>
        /// Returns null without sending when there is no role or it is offline, and every caller
        /// treats null as "no answer". Exceptions from RequestManager reach the caller: SendRequest
        /// catches and reports them, and SaveAsync handles them itself.
        /// </summary>
        private async Task<RespBytes> SendRequestAsync(string cmd, byte[] data = null)
        {
            // Check if entity is valid and online
            if (Role == null || !Role.IsOnline)
            {
                GlobalLogger.Info(_logger, "role ont online");
                return null;
            }

            GlobalLogger.Debug(_logger, $"send cmd:{cmd}");
            // The start time is used only to log how long the request took.
            var start = DateTime.Now;
            var resp = await m_engine.RequestManager.SendRequestAsync<ReqBytes, RespBytes>(Role.Guid, new ReqBytes(cmd, data));
            GlobalLogger.Debug(_logger, $"send cmd:{cmd}, use:{DateTime.Now.Subtract(start)}");
            return resp;
        }

        /// <summary>
        /// Unified plugin request function, automatically handles threads and exceptions
        /// </summary>
        /// <param name="title">Error title for logging</param>
        /// <param name="cmd">Plugin command</param>
        /// <param name="data">Request data</param>
        /// <param name="onResponse">Response handler (executed on UI thread)</param>
        /// <param name="polling">Whether this is a polling request</param>
        private void SendRequest(
            string title,
            string cmd,
            byte[] data = null,
            Action<RespBytes> onResponse = null,
            bool polling = false)
        {
            // Set on the calling thread before the task is queued, so the next timer tick sees the
            // flag even if the worker has not started yet.
            if (polling) m_polling = true;

            // The request runs on a thread-pool task so the UI thread never waits on the network.
            // The task is discarded, and the try block inside handles its failures.
            _ = Task.Run(async () =>
            {
                try
                {
                    var resp = await SendRequestAsync(cmd, data);
                    if (onResponse != null)
                    {
                        // Invoke is synchronous, so the callback has finished updating the UI
                        // before the finally block clears m_polling. The next poll therefore never
                        // overtakes the previous update.
                        this.Dispatcher.Invoke(() => onResponse(resp));
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex, $"SendRequestAsync {cmd}: {ex.Message}");
                    NotifyService.Notify($"{title} send {cmd} failed: {ex.Message}");
                    if (onResponse != null)
                    {
                        // After an exception the callback still runs, with null, just as it does
                        // for an offline role, so callers such as onCompleted always get an
                        // answer.
                        this.Dispatcher.Invoke(() => onResponse(null));
                    }
                }
                finally
                {
                    // Cleared whether the request succeeded or failed; without this, polling would
                    // stop for good after one error.
                    if (polling) m_polling = false;
                }
            });
        }

        /// <summary>
        /// Handle SetPasswordRequested event from CameraAuthControl
        /// Sends "set.cam.auth" request to server
        /// </summary>
        private void OnSetPasswordRequested(byte[] data)
        {
            SendRequest(
                UIStrings.RoleConfig.Tab.CameraAuth,
                "set.cam.auth",
                data,
                onResponse: (resp) =>
                {
                    if (resp?.Value != null)
                    {
                        // The role answers set.cam.auth with its updated configuration text, which
                        // replaces the entity's copy.
                        Role.SpecificConfiguration = Encoding.UTF8.GetString(resp.Value);
                    }
                });
        }

        /// <summary>
        /// Handle CheckVersionRequested event from CameraUpgradeControl
        /// Sends "refresh.upgrade.status" request to server to check for available updates
        /// </summary>
        private void OnCheckVersionRequested(byte[] data)
        {
            // The control supplies the request body. Only a failure reported by the role is shown;
            // a success changes nothing here, and the polled status shows the outcome.
            SendRequest(
                UIStrings.RoleConfig.Tab.CameraUpgrade,
                "refresh.upgrade.status",
                data,
                onResponse: (resp) =>
                {
                    // Parse execution result from server response
                    ShowExecError(UIStrings.RoleConfig.Tab.CameraUpgrade, resp);
                });
        }

        /// <summary>
        /// Handle UpgradeRequested event from CameraUpgradeControl
        /// Sends "start.upgrade" request to server
        /// </summary>
        private void OnUpgradeRequested(byte[] data)
        {
            // The upgrade's progress is not taken from this response; it comes through the
            // get.upgrade.status polling while the upgrade tab is active.
            SendRequest(
                UIStrings.RoleConfig.Tab.CameraUpgrade,
                "start.upgrade",
                data,
                onResponse: (resp) =>
                {
                    // Parse execution result from server response
                    ShowExecError(UIStrings.RoleConfig.Tab.CameraUpgrade, resp);
                });
        }

        private void OnAudioUploadRequested(byte[] data)
        {
            // Only the execution result is checked here; the file list shown is refreshed
            // separately, through get.audio.file.
            SendRequest(
                UIStrings.RoleConfig.Tab.AudioFiles,
                "upload.audio.file",
                data,
                onResponse: resp =>
                {
                    ShowExecError(UIStrings.RoleConfig.Tab.AudioFiles, resp);
                });
        }

        private void OnAudioDeleteRequested(byte[] data)
        {
            SendRequest(
                UIStrings.RoleConfig.Tab.AudioFiles,
                "del.audio.file",
                data,
                onResponse: resp =>
                {
                    ShowExecError(UIStrings.RoleConfig.Tab.AudioFiles, resp);
                });
        }

        private void ResetAudioFile()
        {
            // Fetches the audio file list. A null response leaves the control's current list as it
            // is.
            SendRequest(
                UIStrings.RoleConfig.Tab.AudioFiles,
                "get.audio.file",
                null,
                onResponse: (resp) =>
                {
                    if (resp != null)
                    {
                        var info = JsonMessage<GetAudioFile>.Deserialize(resp.Value);
                        m_audioFileControl.Update(info);
                    }
                });
        }

        private void ResetServerInfo()
        {
            // Fetches the server information shown on the plugin properties tab.
            SendRequest(
                UIStrings.RoleConfig.Tab.PluginProperties,
                "get.server.info",
                null,
                onResponse: (resp) =>
                {
                    if (resp != null)
                    {
                        var info = JsonMessage<GetServerInfo>.Deserialize(resp.Value);
                        m_pluginConfigControl.Update(info);
                    }
                });
        }

        /// <summary>
        /// Loads actions and presets from the entity monitor's cached snapshots instead of asking
        /// the role. Nothing is loaded while Global.EntityMonitor is null.
        /// </summary>
        private void ApplyEntityMonitorCache()
        {
            if (Global.EntityMonitor == null)
            {
                return;
            }

            m_actionMgrTabs.LoadActions(Global.EntityMonitor.GetActionListSnapshot());
            m_actionMgrTabs.LoadPresets(Global.EntityMonitor.GetPresetListSnapshot());
            // Reset runs after the lists are loaded, so the plugin control starts from the stored
            // values with no pending edits.
            m_pluginConfigControl.Reset();
        }

        /// <summary>
        /// A null request is ignored, and onCompleted is then never called. Otherwise the voice
        /// currently selected in the plugin properties, saved or not, is sent with the test.
        /// </summary>
        private void OnTestActionRequested(TestActionData req, string iconPath, Action<TestActionResponse> onCompleted)
        {
            if (req == null) return;
            req.voiceName = m_pluginConfigControl?.VoiceName;
            var data = req.Serialize();
            SendRequest(
                UIStrings.RoleConfig.Tab.ActionMgr,
                "test.action.data",
                data,
                onResponse: (resp) =>
                {
                    TestActionResponse updated = null;
                    if (resp?.Value != null)
                    {
                        updated = JsonMessage<TestActionResponse>.Deserialize(resp.Value);
                        if (updated?.results != null && updated.results.Count > 0)
                        {
                            // Any status other than ExecSuccess counts as failed. With 5 results
                            // and 2 failures, the message reports 3 successes out of 5.
                            var failed = updated.results.Where(x => x.status != StatusValue.ExecSuccess).ToList();
                            var successMsg = string.Format(
                                UIStrings.RoleConfig.Test.SuccessFormat,
                                updated.results.Count - failed.Count,
                                updated.results.Count);

                            // The extra button label is set only when something failed, so with no
                            // failures the box shows OK alone.
                            var failedText = failed.Count > 0 ? UIStrings.Common.Save.DownloadFailed : null;
                            CustomMessageBox.Show(
                                successMsg,
                                UIStrings.RoleConfig.Test.Result,
                                CustomMessageBoxButton.OK,
                                failedText,
                                () =>
                                {
                                    if (failed.Count > 0)
                                    {
                                        // Clears cached time zone data so DateTime.Now in the
                                        // default file name follows the machine's current time
                                        // zone settings.
                                        TimeZoneInfo.ClearCachedData();
                                        var saveFileDialog = new SaveFileDialog
                                        {
                                            Filter = "CSV file (*.csv)|*.csv",
                                            FilterIndex = 1,
                                            DefaultExt = ".csv",
                                            AddExtension = true,
                                            Title = UIStrings.Common.Save.SaveFile,
                                            FileName = "Failed Result_" + DateTime.Now.ToString("yyyyMMddHHmmss"),
                                        };

                                        if (!(saveFileDialog.ShowDialog() ?? false))
                                        {
                                            return false;
                                        }

                                        var saveFile = saveFileDialog.FileName;
                                        // Adds the extension when the user typed a name without
                                        // it, even though AddExtension is already set.
                                        if (!saveFile.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                                        {
                                            saveFile += ".csv";
                                        }

                                        var sb = new StringBuilder();
                                        sb.AppendLine("Camera Name,Address,MAC Address,Archiver,Reason");

                                        foreach (var item in failed)
                                        {
                                            // Each failed camera is looked up in the entity
                                            // monitor. When the lookup returns null, the guid
                                            // fills the first column and the name, address, MAC
                                            // and archiver columns stay empty.
                                            var camStatus = Global.EntityMonitor.GetCameraStatus(item.guid, true);
                                            if (camStatus != null)
                                            {
                                                sb.AppendLine($"{CsvField(camStatus.camera)},{CsvField(camStatus.netAddr)},{CsvField(camStatus.macAddr)},{CsvField(camStatus.archiver)},{CsvField(UIStrings.LocalizeStatus(item.status))}");
                                            }
                                            else
                                            {
                                                sb.AppendLine($"{item.guid},,,,{CsvField(UIStrings.LocalizeStatus(item.status))}");
                                            }
                                        }

                                        // UTF8Encoding(true) writes a byte order mark ahead of the
                                        // text, so localized reasons and camera names are stored
                                        // as UTF-8 with the encoding marked.
                                        System.IO.File.WriteAllText(saveFile, sb.ToString(), new UTF8Encoding(true));
                                        // InvokeAsync queues the confirmation to show after the
                                        // current dialog callback has returned.
                                        this.Dispatcher.InvokeAsync(() =>
                                        {
                                            CustomMessageBox.Show(UIStrings.Common.Save.SaveSuccess,
                                                UIStrings.Common.Save.SaveFile,
                                                CustomMessageBoxButton.OK,
                                                UIStrings.Common.Save.OpenFolder,
                                                () =>
                                                {
                                                    CustomMessageBox.OpenFileLocation(saveFile);
                                                    return false;
                                                });
                                        });

                                        return true;
                                    }

                                    return false;
                                });
                        }
                    }

                    // Pass updated response to callback
                    onCompleted?.Invoke(updated);
                });
        }

        /// <summary>
        /// Follows the same flow as the action test: the role runs exec.unified_auth, a summary box
        /// shows successes against the total, and the failed cameras can be exported to CSV.
        /// onCompleted receives the parsed response, or null when there is none.
        /// </summary>
        private void OnSyncUnifiedAuthRequested(byte[] data, Action<ExecUnifiedAuthResponse> onCompleted)
        {
            SendRequest(
                UIStrings.RoleConfig.Tab.PluginProperties,
                "exec.unified_auth",
                data,
                onResponse: resp =>
                {
                    ExecUnifiedAuthResponse updated = null;
                    if (resp?.Value != null)
                    {
                        updated = JsonMessage<ExecUnifiedAuthResponse>.Deserialize(resp.Value);
                        if (updated?.results != null && updated.results.Count > 0)
                        {
                            var failed = updated.results.Where(x => x.status != StatusValue.ExecSuccess).ToList();
                            var successMsg = string.Format(
                                UIStrings.RoleConfig.Sync.SuccessFormat,
                                updated.results.Count - failed.Count,
                                updated.results.Count);

                            var failedText = failed.Count > 0 ? UIStrings.Common.Save.DownloadFailed : null;
                            CustomMessageBox.Show(
                                successMsg,
                                UIStrings.RoleConfig.Sync.Result,
                                CustomMessageBoxButton.OK,
                                failedText,
                                () =>
                                {
                                    // Without failures the extra button does nothing; since
                                    // failedText is null in that case, the button is not offered
                                    // anyway.
                                    if (failed.Count == 0)
                                    {
                                        return false;
                                    }

                                    TimeZoneInfo.ClearCachedData();
                                    var saveFileDialog = new SaveFileDialog
                                    {
                                        Filter = "CSV file (*.csv)|*.csv",
                                        FilterIndex = 1,
                                        DefaultExt = ".csv",
                                        AddExtension = true,
                                        Title = UIStrings.Common.Save.SaveFile,
                                        FileName = "Failed Result_" + DateTime.Now.ToString("yyyyMMddHHmmss"),
                                    };

                                    if (!(saveFileDialog.ShowDialog() ?? false))
                                    {
                                        return false;
                                    }

                                    var saveFile = saveFileDialog.FileName;
                                    if (!saveFile.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                                    {
                                        saveFile += ".csv";
                                    }

                                    var sb = new StringBuilder();
                                    sb.AppendLine("Camera Name,Address,MAC Address,Archiver,Reason");

                                    foreach (var item in failed)
                                    {
                                        var camStatus = Global.EntityMonitor.GetCameraStatus(item.guid, true);
                                        if (camStatus != null)
                                        {
                                            sb.AppendLine($"{CsvField(camStatus.camera)},{CsvField(camStatus.netAddr)},{CsvField(camStatus.macAddr)},{CsvField(camStatus.archiver)},{CsvField(UIStrings.LocalizeStatus(item.status))}");
                                        }
                                        else
                                        {
                                            sb.AppendLine($"{item.guid},,,,{CsvField(UIStrings.LocalizeStatus(item.status))}");
                                        }
                                    }

                                    System.IO.File.WriteAllText(saveFile, sb.ToString(), new UTF8Encoding(true));
                                    this.Dispatcher.InvokeAsync(() =>
                                    {
                                        CustomMessageBox.Show(UIStrings.Common.Save.SaveSuccess,
                                            UIStrings.Common.Save.SaveFile,
                                            CustomMessageBoxButton.OK,
                                            UIStrings.Common.Save.OpenFolder,
                                            () =>
                                            {
                                                CustomMessageBox.OpenFileLocation(saveFile);
                                                return false;
                                            });
                                    });

                                    return true;
                                });
                        }
                    }

                    // Called on the UI thread in every case, with null when the role gave no
                    // answer or the reply had no body.
                    onCompleted?.Invoke(updated);
                });
        }

        /// <summary>
        /// Marks the bound RoleConfig dirty after any edit in the action or plugin controls.
        /// Without a RoleConfig DataContext, nothing happens.
        /// </summary>
        private void OnDataChanged()
        {
            var config = DataContext as RoleConfig;
            config?.MarkDirty();
        }

        /// <summary>
        /// A field of the exported CSV: quoted, with its quotes doubled, when it holds a comma, a
        /// quote or a line break, so a name like "Gate 1, North" stays in its column.
        /// </summary>
        private static string CsvField(string value)
        {
            // A null value passes through as null and becomes an empty field when interpolated. A
            // value with no special characters is left exactly as it is.
            return value != null && value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                ? "\"" + value.Replace("\"", "\"\"") + "\""
                : value;
        }

        /// <summary>
        /// Parse execution result from plugin response and show NotifyService if failed
        /// </summary>
        private void ShowExecError(string title, RespBytes resp)
        {
            // No answer shows nothing here: send failures have already been reported by
            // SendRequest, and an offline role produces no notice.
            if (resp?.Value == null)
            {
                return;
            }

            var result = JsonMessage<ExecResult>.Deserialize(resp.Value);
            // A failed execution is reported with the role's own message, prefixed by the tab
            // title.
            if (!result.IsOk)
            {
                NotifyService.Notify($"{title} execute failed: {result.message}");
            }
        }
    }
}
