/*
 * Tracks the cameras and plugin roles known to an SDK engine and relays commands, as byte
 * requests, to the first tracked role. The constructor hooks engine entity and logon events.
 * Initialize, called directly or on each log-on when role monitoring is on, rebuilds the camera
 * maps and the role set. Loading or changing a role's configuration triggers LoadRoleConfig, which
 * refreshes camera status, actions and presets from that role, hands them to the global managers
 * on the UI dispatcher and raises RoleConfigChange. All shared maps are guarded by one lock, and
 * camera events are raised only after it is released.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;
using Microsoft.Win32;
using SmartSearch.Plugin.Common.Controls;
using SmartSearch.Plugin.Common.Request;
using SmartSearch.Plugin.Common.Resources;

namespace SmartSearch.Plugin.Common
{
    public sealed class EntityMonitor : IDisposable
    {
        /// <summary>
        /// One lock guards every dictionary and the role set. The status, action and preset maps
        /// are replaced whole by the refresh methods rather than edited in place.
        /// </summary>
        private readonly object _lock = new object();
        private readonly IEngine _engine;
        /// <summary>
        /// When false, roles are never tracked: there is no log-on rebuild, role entities in add
        /// and remove events are ignored, and every role-dependent call returns early because
        /// _roles stays empty.
        /// </summary>
        private readonly bool _monitorRole;
        /// <summary>
        /// Only roles whose SubType equals Global.SearchPluginId are stored. Every request goes to
        /// whichever entry FirstOrDefault yields.
        /// </summary>
        private readonly Dictionary<Guid, Role> _roles = new Dictionary<Guid, Role>();
        /// <summary>
        /// Holds cameras whose unit passes Global.IsManufacturerValid. Every entry here is also put
        /// in _speakerCameras, and removal takes a camera out of both maps.
        /// </summary>
        private readonly Dictionary<Guid, Camera> _validCameras = new Dictionary<Guid, Camera>();
        /// <summary>
        /// Superset of _validCameras that also holds cameras on other units that pass
        /// Common.IsSpeakerValid. Action execution, GetCamGuids and GetDisplay look cameras up only
        /// here.
        /// </summary>
        private readonly Dictionary<Guid, Camera> _speakerCameras = new Dictionary<Guid, Camera>();
        /// <summary>
        /// This one instance is shared by all roles. The flags returned by its Load decide which
        /// refreshes LoadRoleConfig runs.
        /// </summary>
        private readonly RoleConfiguration _roleConfiguration = new RoleConfiguration();
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(EntityMonitor));

        /// <summary>
        /// Keyed by CamStatus.guid and replaced only by the private RefreshCamStatusAsync.
        /// </summary>
        private Dictionary<Guid, CamStatus> _camStatus = new Dictionary<Guid, CamStatus>();
        private Dictionary<Guid, ActionDataInfo> _actionList = new Dictionary<Guid, ActionDataInfo>();
        private Dictionary<Guid, PresetDataInfo> _presetList = new Dictionary<Guid, PresetDataInfo>();

        private bool _disposed;

        public event EventHandler<EntityMonitorCameraAddedEventArgs>? ValidCameraAdded;
        public event EventHandler<EntityMonitorCameraRemovedEventArgs>? ValidCameraRemoved;
        public event EventHandler<EntityMonitorRoleConfigurationChangeEventArgs>? RoleConfigChange;

        /// <summary>
        /// Returns the shared instance, which changes whenever any role configuration is loaded.
        /// </summary>
        public RoleConfiguration RoleConfig => _roleConfiguration;

        public IReadOnlyDictionary<Guid, Camera> ValidCameras
        {
            get
            {
                lock (this._lock)
                {
                    // The copy is taken under the lock, so callers can enumerate it while entity
                    // events keep changing the live map.
                    return new ReadOnlyDictionary<Guid, Camera>(new Dictionary<Guid, Camera>(this._validCameras));
                }
            }
        }

        public IReadOnlyDictionary<Guid, Camera> SpeakerCameras
        {
            get
            {
                lock (this._lock)
                {
                    // Same copy-under-lock pattern as ValidCameras, but over the larger speaker
                    // map.
                    return new ReadOnlyDictionary<Guid, Camera>(new Dictionary<Guid, Camera>(this._speakerCameras));
                }
            }
        }

        public EntityMonitor(IEngine engine, bool monitorRole)
        {
            this._engine = engine;
            this._monitorRole = monitorRole;

            this._engine.EntitiesAdded += this.OnEntitiesAdded;
            this._engine.EntitiesRemoved += this.OnEntitiesRemoved;
            this._engine.LoggedOff += this.OnLoggedOff;

            if (this._monitorRole)
            {
                this._engine.LoggedOn += this.OnLoggedOn;
            }
        }

        /// <summary>
        /// Returns null for speaker-only cameras too, because only the valid map is searched.
        /// </summary>
        public Camera GetValidCamera(Guid guid)
        {
            lock (_lock)
            {
                if (_validCameras.TryGetValue(guid, out var camera))
                {
                    return camera;
                }
            }

            return null;
        }

        /// <summary>
        /// Audio actions (AudioFile, AudioSpeech) list the speaker map; every other case, including
        /// a null action, lists valid cameras only. ToList sorts inside the lock, by ordinal name,
        /// so "B" comes before "a".
        /// </summary>
        public IEnumerable<Camera> GetValidCamerasOrdered(ActionDataInfo? actionInfo = null)
        {
            lock (_lock)
            {
                if (actionInfo != null && (actionInfo.actionType == ActionType.AudioFile || actionInfo.actionType == ActionType.AudioSpeech))
                {
                    return _speakerCameras.Values.OrderBy(camera => camera.Name, StringComparer.Ordinal).ToList();
                }
                return this._validCameras.Values.OrderBy(camera => camera.Name, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>
        /// Keeps only the segments that parse as a guid and name a speaker camera, in their
        /// original text and order. For "A;;x;B", where only A is a speaker camera, the result is
        /// "A".
        /// </summary>
        public string GetCamGuids(string? ids)
        {
            if (string.IsNullOrWhiteSpace(ids))
            {
                return string.Empty;
            }

            lock (_lock)
            {
                // RemoveEmptyEntries drops the empty pieces that doubled or trailing separators
                // produce. Whitespace-only pieces fail TryParse, become null and are filtered out
                // below.
                var idList = ids.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(id =>
                    {
                        Guid guid;
                        if (!Guid.TryParse(id, out guid))
                        {
                            return null;
                        }
                        if (!this._speakerCameras.TryGetValue(guid, out Camera? camera))
                        {
                            return null;
                        }
                        return id;
                    })
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList();
                return string.Join(";", idList); // Join
            }
        }

        /// <summary>
        /// Uses the same filter as GetCamGuids but returns camera names and how many were kept. For
        /// "A;B;x" with A and B speaker cameras the result is ("nameA;nameB", 2). Cameras with
        /// blank names are dropped from both the text and the count.
        /// </summary>
        public (string, int) GetDisplay(string? ids)
        { 
            if (string.IsNullOrWhiteSpace(ids))
            {
                return (string.Empty, 0);
            }

            lock (_lock)
            {
                var nameList = ids.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(id =>
                    {
                        Guid guid;
                        if (!Guid.TryParse(id, out guid))
                        {
                            return null;
                        }
                        if (!this._speakerCameras.TryGetValue(guid, out Camera? camera))
                        {
                            return null;
                        }
                        if (camera == null)
                        {
                            return null;
                        }
                        return camera.Name;
                    })
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToList();
                return (string.Join(";", nameList), nameList.Count); // Join
            }
        }

        /// <summary>
        /// Under the lock it takes the first role, the action and the speaker camera, and returns
        /// with no notification if any of them is missing. Once the request is sent, a notification
        /// is always shown, whatever the outcome.
        /// </summary>
        public async Task ExecAction(Guid actionId, Guid cameraId)
        {
            Role? role = null;
            ActionDataInfo? action;
            Camera camera;
            lock (_lock)
            {
                if (_roles.Count == 0)
                {
                    return;
                }

                role = _roles.FirstOrDefault().Value;
                if (!_actionList.TryGetValue(actionId, out action))
                {
                    return;
                }
                if (!_speakerCameras.TryGetValue(cameraId, out camera))
                {
                    return;
                }
            }

            // A null response (role offline or send failed) is reported as ExecFail.
            var response = await this.SendRequestAsync(role, "exec.action", new ExecActionData
            {
                actionId = action.guid,
                cameraId = cameraId,
            }.Serialize());
            var r = JsonMessage<ExecResult>.Deserialize(response?.Value ?? ExecResult.Fail(StatusValue.ExecFail));

            // The title reads "actionName(cameraName)" and starts the notification text, which
            // adds the localized status.
            var title = action.name + "(" + camera!.Name + ")";
            var text = title + ", " + UIStrings.LocalizeStatus(r.message);
            var image = GlobalImage.GetIcon(action.icon);
            // Only ExecSuccess counts as success. Any other status, including the substituted
            // failure, is reported as Failure.
            var result = r.message == StatusValue.ExecSuccess ? BackgroundProcessResult.Success : BackgroundProcessResult.Failure;
            NotifyService.Result(title, text, image, result);
        }

        /// <summary>
        /// A preset resolves to its action through preset.actionId, and the role is sent that
        /// action's guid. The notification title uses the preset name, but the icon comes from the
        /// action.
        /// </summary>
        public async Task ExecPreset(Guid presetId, Guid cameraId)
        {
            Role? role = null;
            PresetDataInfo? preset;
            ActionDataInfo? action;
            Camera camera;
            lock (_lock)
            {
                if (_roles.Count == 0)
                {
                    return;
                }

                role = _roles.FirstOrDefault().Value;
                if (!_presetList.TryGetValue(presetId, out preset))
                {
                    return;
                }
                if (!_actionList.TryGetValue(preset.actionId, out action))
                {
                    return;
                }
                if (!_speakerCameras.TryGetValue(cameraId, out camera))
                {
                    return;
                }
            }

            var response = await this.SendRequestAsync(role, "exec.action", new ExecActionData
            {
                actionId = action.guid,
                cameraId = cameraId,
            }.Serialize());
            var r = JsonMessage<ExecResult>.Deserialize(response?.Value ?? ExecResult.Fail(StatusValue.ExecFail));

            var title = preset.name + "(" + camera!.Name + ")";
            var text = title + ", " + UIStrings.LocalizeStatus(r.message);
            var image = GlobalImage.GetIcon(action.icon);
            var result = r.message == StatusValue.ExecSuccess ? BackgroundProcessResult.Success : BackgroundProcessResult.Failure;
            NotifyService.Result(title, text, image, result);
        }

        /// <summary>
        /// Returns null both when no role is tracked and when the request fails or the role is
        /// offline, so callers cannot tell these apart.
        /// </summary>
        public async Task<byte[]?> SendToRoleAsync(string cmd, byte[]? data = null)
        {
            Role? role = null;
            lock (_lock)
            {
                if (_roles.Count == 0)
                {
                    return null;
                }
                role = _roles.FirstOrDefault().Value;
            }
            return (await SendRequestAsync(role!, cmd, data))?.Value;
        }

        /// <summary>
        /// With notNull, a speaker camera that has no reported status gets a fresh placeholder
        /// built on each call and never stored in _camStatus. Its network fields are filled only
        /// when the unit resolves as a VideoUnit. Without notNull, an unknown guid returns null.
        /// </summary>
        public CamStatus? GetCameraStatus(Guid guid, bool notNull = false)
        {
            lock (_lock)
            {
                _ = _camStatus.TryGetValue(guid, out var status);
                if (status == null && notNull && _speakerCameras.TryGetValue(guid, out var camera))
                {
                    status = new CamStatus();
                    status.guid = guid;
                    status.camera = camera.Name;
                    var unit = _engine.GetEntity(camera.Unit) as VideoUnit;
                    if (unit != null)
                    {
                        status.macAddr = unit.MacAddress.ToString();
                        status.archiver = unit.ArchiverRole.Name;
                        status.netAddr = Common.GetNetAddr(unit);
                    }
                }
                return status;
            }
        }

        /// <summary>
        /// Picks the first role under the lock, then runs the retrying refresh outside it.
        /// </summary>
        public async Task RefreshCamStatusAsync()
        {
            Role? role = null;
            lock (_lock)
            {
                if (_roles.Count == 0)
                {
                    return;
                }
                role = _roles.FirstOrDefault().Value;
            }
            await RefreshCamStatusAsync(role);
        }

        public List<CamStatus> GetCamStatusSnapshot()
        {
            lock (_lock)
            {
                // Each value is cloned so callers can edit the list without touching the shared
                // map. A null stored value gives a null entry.
                return _camStatus.Select(x => x.Value?.Clone()).ToList();
            }
        }

        public ActionDataInfo? GetActionData(Guid guid)
        {
            lock (_lock)
            {
                // Null when no action has this guid in the list from the last completed refresh.
                _ = _actionList.TryGetValue(guid, out var action);
                return action;
            }
        }

        public List<ActionDataInfo> GetActionListSnapshot()
        {
            lock (_lock)
            {
                return _actionList.Select(x => x.Value?.Clone()).ToList();
            }
        }

        public PresetDataInfo? GetPresetData(Guid guid)
        {
            lock (_lock)
            {
                // Null when no preset has this guid in the list from the last completed refresh.
                _ = _presetList.TryGetValue(guid, out var preset);
                return preset;
            }
        }

        public List<PresetDataInfo> GetPresetListSnapshot()
        {
            lock (_lock)
            {
                return _presetList.Select(x => x.Value?.Clone()).ToList();
            }
        }

        /// <summary>
        /// Rebuilds cameras from scratch, then roles when role monitoring is on. No
        /// ValidCameraAdded or ValidCameraRemoved events are raised here, even for cameras that
        /// appeared or vanished while logged off.
        /// </summary>
        public void Initialize()
        {
            try
            {
                // load devices
                var devicesQuery = (EntityConfigurationQuery)this._engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration);
                devicesQuery.EntityTypeFilter.Add(EntityType.Camera);
                // The configuration query for cameras is issued before GetEntities, which then
                // reads the cameras the engine has loaded.
                devicesQuery.Query();
                var cameras = this._engine.GetEntities(EntityType.Camera).OfType<Camera>().ToList();
                lock (this._lock)
                {
                    this._validCameras.Clear();
                    this._speakerCameras.Clear();
                    foreach (var camera in cameras)
                    {
                        // Reuses the same classification as live additions, so the valid/speaker
                        // split matches OnEntitiesAdded.
                        AddCameraInternal(camera);
                    }
                }

                // load roles
                if (_monitorRole)
                {
                    var roles = this._engine.GetEntities(EntityType.Role).OfType<Role>()
                        .Where(role => { return role.SubType == Global.SearchPluginId; })
                        .ToList();
                    List<Role> added;
                    lock (this._lock)
                    {
                        // Handlers on the old role instances are removed before the set is
                        // cleared, so a replaced instance cannot keep calling OnRoleFieldsChanged.
                        foreach (var role in _roles)
                        {
                            role.Value.FieldsChanged -= this.OnRoleFieldsChanged;
                        }
                        this._roles.Clear();
                        
                        added = new List<Role>(roles.Count);
                        foreach (var role in roles)
                        {
                            GlobalLogger.Info(_logger, "readd role: " + role.Name);
                            role.FieldsChanged += this.OnRoleFieldsChanged;
                            this._roles[role.Guid] = role;
                            added.Add(role);
                        }
                    }
                    // Configs are loaded outside the lock because LoadRoleConfig awaits requests,
                    // and the refresh methods take the lock themselves. Initialize returns without
                    // waiting for these loads to finish.
                    foreach (var role in added)
                    {
                        LoadRoleConfig(role);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Failed to load cameras: " + ex.Message);
                // Rethrows after logging, so a failure during the log-on path leaves the LoggedOn
                // handler through this exception.
                throw;
            }
        }

        private void OnLoggedOn(object? sender, LoggedOnEventArgs e)
        {
            GlobalLogger.Info(_logger, "OnLoggedOn");
            // Rebuilds the cameras and roles after every log-on, which also resubscribes to the
            // current role instances.
            Initialize();
        }

        private void OnLoggedOff(object? sender, LoggedOffEventArgs e)
        {
            GlobalLogger.Info(_logger, "OnLoggedOff");
            // Only the open message boxes are closed here. Cached cameras, roles and lists stay
            // until the next Initialize.
            CustomMessageBox.CloseAll();
        }

        private void OnEntitiesAdded(object? sender, EntitiesAddedEventArgs e)
        {
            // Cameras and the role are gathered under the lock, and events and the config load run
            // after it is released. If one batch brings several matching roles, all are tracked
            // but only the last one gets LoadRoleConfig here.
            var cameras = new List<Camera>();
            Role newRole = null;
            lock (this._lock)
            {
                foreach (var info in e.Entities)
                {
                    if (info.EntityType == EntityType.Camera)
                    {
                        if (this._engine.GetEntity(info.EntityGuid) is not Camera camera)
                        {
                            continue;
                        }
                        GlobalLogger.Info(_logger, "new camera: " + camera.Name);
                        // Speaker-only cameras are still added to the speaker map, but
                        // AddCameraInternal returns false for them, so no ValidCameraAdded is
                        // raised.
                        if (AddCameraInternal(camera))
                        {
                            cameras.Add(camera);
                        }
                    }
                    if (_monitorRole && info.EntityType == EntityType.Role)
                    {
                        if (this._engine.GetEntity(info.EntityGuid) is not Role role)
                        {
                            continue;
                        }
                        GlobalLogger.Info(_logger, "new role: " + role.Name);
                        if (role.SubType != Global.SearchPluginId)
                        {
                            continue;
                        }
                        // When a role guid arrives again, the old instance is unsubscribed and the
                        // new one subscribed, leaving one handler per guid.
                        if (this._roles.TryGetValue(role.Guid, out var oldRole))
                        {
                            GlobalLogger.Info(_logger, "dup role: " + role.Name);
                            oldRole.FieldsChanged -= this.OnRoleFieldsChanged;
                        }
                        role.FieldsChanged += this.OnRoleFieldsChanged;
                        this._roles[role.Guid] = role;
                        newRole = role;
                    }
                }
            }

            foreach (var camera in cameras)
            {
                this.ValidCameraAdded?.Invoke(this, new EntityMonitorCameraAddedEventArgs(camera));
            }

            if (newRole != null)
            {
                LoadRoleConfig(newRole);
            }
        }

        /// <summary>
        /// The camera object is captured before removal, from the valid map or else the speaker
        /// map. The event is raised when the guid was in either map, so speaker-only cameras also
        /// raise ValidCameraRemoved. A guid in neither map raises nothing.
        /// </summary>
        private void OnEntitiesRemoved(object? sender, EntitiesRemovedEventArgs e)
        {
            var cameraRemovedArgList = new List<EntityMonitorCameraRemovedEventArgs>();
            lock (this._lock)
            {
                foreach (var info in e.Entities)
                {
                    if (info.EntityType == EntityType.Camera)
                    {
                        Camera? camera = null;
                        if (!this._validCameras.TryGetValue(info.EntityGuid, out camera))
                        {
                            this._speakerCameras.TryGetValue(info.EntityGuid, out camera);
                        }
                        if (!this.RemoveCameraInternal(info.EntityGuid, out _) && camera == null)
                        {
                            continue;
                        }
                        cameraRemovedArgList.Add(new EntityMonitorCameraRemovedEventArgs(info.EntityGuid, camera));
                    }
                    
                    if (_monitorRole && info.EntityType == EntityType.Role)
                    {
                        if (this._roles.TryGetValue(info.EntityGuid, out var role))
                        {
                            GlobalLogger.Info(_logger, "remove role: " + role.Name);
                            // Removing a role leaves the status, action and preset lists it
                            // supplied in place.
                            role.FieldsChanged -= this.OnRoleFieldsChanged;
                            this._roles.Remove(info.EntityGuid);
                        }
                    }
                }
            }

            foreach (var args in cameraRemovedArgList)
            {
                this.ValidCameraRemoved?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Returns true only when the camera newly enters the valid map. A null camera, a camera
        /// already valid or an unresolvable unit changes nothing. A unit that fails the
        /// manufacturer check goes into the speaker map if IsSpeakerValid accepts it, and is
        /// removed from that map otherwise. A unit that passes goes into both maps.
        /// </summary>
        private bool AddCameraInternal(Camera camera)
        {
            if (camera == null)
            {
                return false;
            }

            if (_validCameras.ContainsKey(camera.Guid))
            {
                return false;
            }

            // check manufacturer
            var unit = _engine.GetEntity(camera.Unit) as VideoUnit;
            if (unit == null)
            {
                return false;
            }

            if (!Global.IsManufacturerValid(unit.Manufacturer))
            {
                if (Common.IsSpeakerValid(unit))
                {
                    if (_speakerCameras.ContainsKey(camera.Guid))
                    {
                        GlobalLogger.Info(_logger, "dup speaker: " + camera.Name);
                        // A speaker camera seen a second time is left as it is and reported as not
                        // added.
                        return false;
                    }
                    _speakerCameras[camera.Guid] = camera;
                }
                else
                {
                    // Takes out a camera whose unit no longer qualifies as a speaker, so a
                    // reclassified unit drops out of the speaker map.
                    _speakerCameras.Remove(camera.Guid);
                }
                return false;
            }

            GlobalLogger.Info(_logger, "add camera: " + camera.Name);
            // Added to the speaker map first, which keeps every valid camera a speaker camera too.
            this._speakerCameras[camera.Guid] = camera;

            if (this._validCameras.ContainsKey(camera.Guid))
            {
                GlobalLogger.Info(_logger, "dup camera: " + camera.Name);
                return false;
            }

            this._validCameras.Add(camera.Guid, camera);
            return true;
        }

        /// <summary>
        /// Always removes the guid from the speaker map. It returns true, together with the camera,
        /// only when the guid was also in the valid map.
        /// </summary>
        private bool RemoveCameraInternal(Guid cameraId, out Camera? removedCamera)
        {
            removedCamera = null;
            _speakerCameras.Remove(cameraId);

            if (!this._validCameras.TryGetValue(cameraId, out removedCamera))
            {
                return false;
            }

            GlobalLogger.Info(_logger, "remove camera: " + removedCamera.Name);
            this._validCameras.Remove(cameraId);
            return true;
        }

        private void OnRoleFieldsChanged(object sender, FieldsChangedEventArgs e)
        {
            GlobalLogger.Info(_logger, $"OnRoleFieldsChanged IsLocalUpdate:{e.IsLocalUpdate}");
            if (sender is not Role role)
            {
                return;
            }
            // Passing None means only the changes Load itself reports trigger refreshes. A first
            // load passes All, which forces every refresh.
            LoadRoleConfig(role, RoleConfigurationChange.None);
        }

        /// <summary>
        /// The given flags are ORed with those from Load. For example, Load returning TsCamAuth
        /// with chg None refreshes only camera status and raises the event with TsCamAuth; with
        /// All, every refresh runs.
        /// </summary>
        private async Task LoadRoleConfig(Role role, RoleConfigurationChange chg = RoleConfigurationChange.All)
        {
            GlobalLogger.Info(_logger, role.SpecificConfiguration);
            var changes = _roleConfiguration.Load(role.SpecificConfiguration);
            changes |= chg;

            // Runs before the None check, so the tile setting is written even when nothing else
            // changed; WriteTileShow skips the registry write itself when the value is unchanged.
            WriteTileShow(_roleConfiguration.TileShow);

            if (changes == RoleConfigurationChange.None)
            {
                return;
            }

            // This value is read after Load, so it holds the config that was
            // just loaded.
            var tsConfig = _roleConfiguration.TsConfig;
            if ((changes & RoleConfigurationChange.TsCamAuth) != 0)
            {
                // The refreshes run one after another: status first, then actions and presets.
                // Each may retry for about fifty seconds when the role does not answer.
                await RefreshCamStatusAsync(role);
            }
            if ((changes & RoleConfigurationChange.TsConfig) != 0)
            {
                await RefreshActionListAsync(role);
                await RefreshPresetListAsync(role);
                
                // With a WPF application present, the managers are updated on its dispatcher;
                // without one, they are updated inline. BeginInvoke only queues the work at
                // Background priority, so RoleConfigChange below can fire before the managers see
                // the new lists.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    this.UpdateAction();
                }
                else
                {
                    dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        this.UpdateAction();
                    }));
                }
            }

            // Raised with the combined flags even when a refresh gave up and the older lists were
            // kept.
            if (RoleConfigChange != null)
            {
                RoleConfigChange(this, new EntityMonitorRoleConfigurationChangeEventArgs(changes, tsConfig));
            }
        }

        /// <summary>
        /// The managers get the live dictionaries while the lock is held, so no refresh can swap
        /// them mid-update. Each manager's failure is logged on its own, so one failure does not
        /// stop the others.
        /// </summary>
        private void UpdateAction()
        {
            lock (_lock)
            {
                if (Global.ContextualActionMgr != null)
                {
                    try
                    {
                        Global.ContextualActionMgr.Update(_actionList, _presetList);
                    }
                    catch (Exception e)
                    {
                        _logger.TraceError(e, "ContextualActionMgr Update: " + e.Message);
                    }
                }

                if (Global.ActionMgr != null)
                {
                    try
                    {
                        Global.ActionMgr.Update(_actionList);
                    }
                    catch (Exception e)
                    {
                        _logger.TraceError(e, "ActionMgr Update: " + e.Message);
                    }
                }

                if (Global.PresetMgr != null)
                {
                    try
                    {
                        Global.PresetMgr.Update(_presetList);
                    }
                    catch (Exception e)
                    {
                        _logger.TraceError(e, "PresetMgr Update: " + e.Message);
                    }
                }
            }
        }

        private async Task RefreshCamStatusAsync(Role role)
        {
            // The isValid check stops the retries as soon as the role is no longer tracked, for
            // example after it is removed.
            var response = await RetryIfEmptyAsync(() => this.SendRequestAsync(role, "get.cam.status"), isValid: () =>
            {
                lock (this._lock)
                {
                    return _roles.ContainsKey(role.Guid);
                }
            });
            // With no reply, the previous status map is kept. A reply that deserializes to
            // nothing, or has a null list, empties the map instead.
            if (response?.Value == null)
            {
                return;
            }

            var r = JsonMessage<GetCamStatus>.Deserialize(response.Value);

            lock (this._lock)
            {
                // ToDictionary throws on duplicate guids, so a reply listing one camera twice
                // raises an exception that escapes this method.
                this._camStatus = r?.list?.ToDictionary(x => x.guid) ?? new Dictionary<Guid, CamStatus>();
            }
        }

        private async Task RefreshActionListAsync(Role role)
        {
            var response = await RetryIfEmptyAsync(() => this.SendRequestAsync(role, "get.action.list"), isValid: () =>
            {
                lock (this._lock)
                {
                    return _roles.ContainsKey(role.Guid);
                }
            });
            if (response?.Value == null)
            {
                return;
            }

            var r = JsonMessage<GetActionList>.Deserialize(response.Value);

            lock (this._lock)
            {
                // Same replacement rule as camera status: a missing reply keeps the old actions,
                // and an empty or null list clears them.
                this._actionList = r?.list?.ToDictionary(x => x.guid) ?? new Dictionary<Guid, ActionDataInfo>();
            }
        }

        private async Task RefreshPresetListAsync(Role role)
        {
            var response = await RetryIfEmptyAsync(() => this.SendRequestAsync(role, "get.preset.list"), isValid: () =>
            {
                lock (this._lock)
                {
                    return _roles.ContainsKey(role.Guid);
                }
            });
            if (response?.Value == null)
            {
                return;
            }

            var r = JsonMessage<GetPresetList>.Deserialize(response.Value);

            lock (this._lock)
            {
                // Same replacement rule again, applied to presets.
                this._presetList = r?.list?.ToDictionary(x => x.guid) ?? new Dictionary<Guid, PresetDataInfo>();
            }
        }

        /// <summary>
        /// Only a null response counts as empty, so a response whose Value is null is returned at
        /// once. With the default of 10, up to 10 sends wait 5 s after each null, then one last
        /// send is made: 11 attempts and about 50 s of waiting. isValid is checked before every
        /// send, and a false result returns null.
        /// </summary>
        private static async Task<RespBytes?> RetryIfEmptyAsync(Func<Task<RespBytes?>> send, Func<bool>? isValid = null, int maxRetries = 10)
        {
            for (int i = 0; i < maxRetries; i++)
            {
                if (isValid != null && !isValid())
                {
                    return null;
                }
                var response = await send();
                if (response != null)
                {
                    return response;
                }
                await Task.Delay(5000);
            }
            if (isValid != null && !isValid())
            {
                return null;
            }
            return await send();
        }

        private async Task<RespBytes?> SendRequestAsync(Role role, string cmd, byte[]? data = null)
        {
            // A null or offline role returns null without sending, just as a failed request does
            // below.
            if (role == null || !role.IsOnline)
            {
                GlobalLogger.Info(_logger, "SendRequestAsync role offline cmd:" + cmd);
                return null;
            }

            try
            {
                // This one command is left out of debug logging.
                if (cmd != "get.roi.status")
                {
                    GlobalLogger.Debug(_logger, "SendRequestAsync cmd:" + cmd);
                }
                return await this._engine.RequestManager.SendRequestAsync<ReqBytes, RespBytes>(role.Guid, new ReqBytes(cmd, data));
            }
            catch (Exception e)
            {
                // Exceptions are logged and turned into null, so callers only ever see null for
                // failure.
                _logger.TraceError(e, "SendRequestAsync " + cmd + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A second call returns at once because of the _disposed flag. Dispose unhooks the engine
        /// and role handlers but leaves the cached maps in place.
        /// </summary>
        public void Dispose()
        {
            lock (this._lock)
            {
                if (this._disposed)
                {
                    return;
                }

                this._disposed = true;
                if (this._monitorRole)
                {
                    this._engine.LoggedOn -= this.OnLoggedOn;
                }

                foreach (var role in this._roles.Values)
                {
                    role.FieldsChanged -= this.OnRoleFieldsChanged;
                }

                this._engine.LoggedOff -= this.OnLoggedOff;
                this._engine.EntitiesAdded -= this.OnEntitiesAdded;
                this._engine.EntitiesRemoved -= this.OnEntitiesRemoved;
            }
        }

        /// <summary>
        /// Reads a DWORD from a per-user key whose path includes Global.ManufacturerName. It
        /// returns true only for a stored nonzero int; a missing key, a value of another type or an
        /// error gives false. A value that is read also seeds _lastWrittenTileShow, so writing the
        /// same value later is skipped.
        /// </summary>
        public static bool ReadTileShow()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\" + Global.ManufacturerName + "Plugin\\Genetec\\SmartSearch");
                if (key?.GetValue("TileShow") is int tileShow)
                {
                    _lastWrittenTileShow = tileShow;
                    return tileShow != 0;
                }
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "ReadTileShow failed: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Static, so all instances share it. The value -1 means nothing has been read or written
        /// yet, so the first write of any other value goes to the registry.
        /// </summary>
        private static int _lastWrittenTileShow = -1;

        public static void WriteTileShow(int tileShow)
        {
            // Skips the registry when the value matches the last one read or written, which keeps
            // repeated config loads from rewriting it.
            if (tileShow == _lastWrittenTileShow)
            {
                return;
            }
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\" + Global.ManufacturerName + "Plugin\\Genetec\\SmartSearch");
                key?.SetValue("TileShow", tileShow, RegistryValueKind.DWord);
                // The cache is updated only after SetValue returns, so a failed write is tried
                // again on the next call.
                _lastWrittenTileShow = tileShow;
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "WriteTileShow failed: " + e.Message);
            }
        }
    }
}
