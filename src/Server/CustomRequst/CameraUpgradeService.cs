/*
 * Tracks firmware-upgrade status for the cameras that CameraAuthService reports and runs upgrades
 * through each camera's HTTP interface. Refresh first drops cached states for cameras that are no
 * longer reported. For each requested camera that is not busy, it then resets the state and either
 * records why no check is possible or starts a background CheckOnlineVersion, which fills in the
 * new version and upgrade URL. Upgrade starts RunUpgrade only for cameras whose cached state
 * already holds an upgrade URL, so a Refresh and a finished check must come first. GetList joins
 * the auth states with the cached upgrade state into a serialized list, and the background tasks
 * write to the shared CameraUpgradeState objects after the lock is released.
 */
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Workspace.Services;
using SmartSearch.Plugin.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace SmartSearch.Plugin.Server.CustomRequst
{
    /// <summary>
    /// Holds one cache of per-camera upgrade state; Refresh and Upgrade change it under _lock,
    /// while GetList reads it without locking.
    /// </summary>
    internal class CameraUpgradeService
    {
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(CameraUpgradeService));
        private readonly CameraAuthService _authService;

        // Firmware upgrade timeouts
        private const int MaxDownloadSeconds = 1800;   // 30min
        /// <summary>
        /// Seconds the download progress value may stay unchanged before the upgrade is failed;
        /// checked on each one-second poll.
        /// </summary>
        private const int MaxProgressStallSeconds = 180;
        /// <summary>
        /// Seconds to wait, once the download is Complete, for reloadflag to stop answering.
        /// </summary>
        private const int MaxShutdownSeconds = 300;
        /// <summary>
        /// Seconds to wait, once shutdown has been seen, for reloadflag to answer again.
        /// </summary>
        private const int MaxBootSeconds = 300;

        // Upgrade state per camera guid
        private ConcurrentDictionary<Guid, CameraUpgradeState> _cache = new ConcurrentDictionary<Guid, CameraUpgradeState>();
        /// <summary>
        /// Makes Refresh and Upgrade run one at a time, so neither can reset or start a state while
        /// the other is checking it.
        /// </summary>
        private readonly object _lock = new object();

        public CameraUpgradeService(CameraAuthService authService)
        {
            _authService = authService;
        }

        public byte[] GetList()
        {
            var result = new GetCamUpgrade
            {
                list = _authService.GetAllStates().Select(s =>
                {
                    // A camera with no cache entry yet, because it has never been refreshed, gets
                    // u == null, so its three upgrade columns come out as empty strings.
                    _cache.TryGetValue(s.Guid, out var u);
                    return new CamUpgrade
                    {
                        guid = s.Guid,
                        camera = s.Cam.Name,
                        model = s.Unit.Model,
                        macAddr = s.Unit.MacAddress.ToString(),
                        netAddr = s.NetAddr,
                        archiver = s.Unit.ArchiverRole.Name,
                        status = s.Status,
                        currentVersion = s.Unit.FirmwareVersion ?? "",
                        onlineCheckStatus = u?.OnlineCheckStatus ?? "",
                        newVersion = u?.NewVersion ?? "",
                        progress = u?.Progress ?? "",
                    };
                }).ToList(),
            };
            return result.Serialize();
        }

        /// <summary>
        /// data is optional: null, or an empty cams field, means every camera the auth service
        /// reports.
        /// </summary>
        public byte[] Refresh(byte[] data)
        {
            lock (_lock)
            {
                // Sync cache with auth (add/remove).
                var allGuids = _authService.GetAllStates().Select(s => s.Guid).ToHashSet();
                // ToList collects the stale keys into a list before any of them are removed.
                foreach (var key in _cache.Keys.Where(k => !allGuids.Contains(k)).ToList())
                    _cache.TryRemove(key, out _);

                // Parse optional ids filter ("," separated GUIDs).
                List<Guid> guids;
                if (data != null)
                {
                    var checkCam = Common.Request.JsonMessage<CheckCamVersion>.Deserialize(data);
                    // Blank entries and entries that are not valid GUIDs become Guid.Empty and are
                    // dropped; e.g. a cams value of "guidA, junk, ," yields one guid. Requested
                    // guids are not matched against allGuids here; GetState returning null skips
                    // them below.
                    if (!string.IsNullOrEmpty(checkCam.cams))
                        guids = checkCam.cams.Split(',').Select(id => Guid.TryParse(id.Trim(), out var g) ? g : Guid.Empty).Where(g => g != Guid.Empty).ToList();
                    else
                        guids = allGuids.ToList();
                }
                else
                    guids = allGuids.ToList();

                foreach (var guid in guids)
                {
                    // A guid from the filter that the auth service doesn't know is skipped, so no
                    // cache entry is created for it.
                    var authState = _authService.GetState(guid);
                    if (authState == null)
                        continue;

                    // Creates the state on a camera's first refresh; an existing state keeps its
                    // fields until the reset below.
                    var state = _cache.GetOrAdd(guid, _ => new CameraUpgradeState(guid));

                    // A camera that is upgrading, or whose check is still in flight, is left
                    // alone, so repeated refreshes neither restart work nor wipe its progress.
                    if (!state.IsUpgrade && state.OnlineCheckStatus != StatusValue.CheckingOnline)
                    {
                        // Clears the previous check's result so Upgrade cannot use a stale
                        // UpgradeUrl until this check succeeds again.
                        state.NewVersion = "";
                        state.UpgradeUrl = null;
                        state.Progress = ProgressValue.Init;
                        state.IsUpgrade = false;

                        // Missing credentials win over the reachability status; e.g. an offline
                        // camera with no password reports NoAuth.
                        if (string.IsNullOrEmpty(authState.Username) || string.IsNullOrEmpty(authState.Password))
                        {
                            state.OnlineCheckStatus = StatusValue.NoAuth;
                        }
                        else if (authState.Status == StatusValue.Offline)
                        {
                            state.OnlineCheckStatus = StatusValue.Offline;
                        }
                        else if (authState.Status == StatusValue.AuthFailed)
                        {
                            state.OnlineCheckStatus = StatusValue.AuthFailed;
                        }
                        else if (authState.Status == StatusValue.Unreachable)
                        {
                            // Unreachable is reported to the client as Offline, the same mapping
                            // CheckOnlineVersion uses.
                            state.OnlineCheckStatus = StatusValue.Offline;
                        }
                        else
                        {
                            // Authenticated + reachable → async online check
                            state.OnlineCheckStatus = StatusValue.CheckingOnline;
                            // Fire-and-forget. The status is already CheckingOnline before the
                            // task starts, so a refresh arriving while it runs is skipped by the
                            // check above. CheckOnlineVersion catches its own exceptions.
                            _ = Task.Run(() => CheckOnlineVersion(authState, state));
                        }
                    }
                }
                // Returns at once; clients see the check results later through GetList.
                return ExecResult.Ok();
            }
        }

        /// <summary>
        /// Starts upgrades for a comma-separated list of camera guids. An empty list is rejected,
        /// but the method returns Ok even when every id is skipped.
        /// </summary>
        public byte[] Upgrade(byte[] data)
        {
            lock (_lock)
            {
                var upgrade = Common.Request.JsonMessage<UpgradeCam>.Deserialize(data);
                if (string.IsNullOrEmpty(upgrade.cams))
                {
                    GlobalLogger.Info(_logger, "Upgrade rejected: no ids provided");
                    return ExecResult.Fail("No cameras selected.");
                }

                var ids = upgrade.cams.Split(',');
                foreach (var id in ids)
                {
                    // An invalid id is skipped silently rather than failing the whole request.
                    if (!Guid.TryParse(id.Trim(), out var guid))
                        continue;

                    var authState = _authService.GetState(guid);
                    if (authState == null) continue;
                    // The camera must have been refreshed, and its online check must have produced
                    // an UpgradeUrl, before it can be upgraded.
                    if (!_cache.TryGetValue(guid, out var state))
                        continue;
                    // IsUpgrade stops a second upgrade of the same camera. It is set inside the
                    // lock before the task starts, so a later Upgrade or Refresh sees it.
                    if (string.IsNullOrEmpty(state.UpgradeUrl) || state.IsUpgrade)
                        continue;
                    state.IsUpgrade = true;
                    // Progress reads 0 until the first poll reports a value.
                    state.Progress = "0";

                    _ = Task.Run(() => RunUpgrade(authState, state));
                }
                return ExecResult.Ok();
            }
        }

        /// <summary>
        /// Asks the camera to check for an update and maps its reply onto OnlineCheckStatus. Every
        /// failure path ends in a status other than CheckingOnline, so the next Refresh checks the
        /// camera again.
        /// </summary>
        private async Task CheckOnlineVersion(CameraState authState, CameraUpgradeState state)
        {
            try
            {
                var webCall = new WebCall
                {
                    Address = authState.NetAddr,
                    Username = authState.Username,
                    Password = authState.Password,
                    Url = "/vb.htm?checkupdate=http://cloud.torvonix.com/version",
                    Timeout = Web.UpgradeTimeout,
                };
                var response = await Web.ExecWebCall(webCall);
                // ExecWebCall reports failures through the returned string, so null and the
                // AuthFailed and Unreachable status values are handled before parsing.
                if (response == null)
                {
                    state.OnlineCheckStatus = StatusValue.CheckFailed;
                    return;
                }
                if (response == StatusValue.AuthFailed)
                {
                    state.OnlineCheckStatus = StatusValue.AuthFailed;
                    return;
                }
                if (response == StatusValue.Unreachable)
                {
                    state.OnlineCheckStatus = StatusValue.Offline;
                    return;
                }

                var prefix = "checkupdate=";
                // The payload is everything after the first "checkupdate=" marker; a reply without
                // the marker counts as a failed check.
                var idx = response.IndexOf("checkupdate=");
                if (idx < 0)
                {
                    state.OnlineCheckStatus = StatusValue.CheckFailed;
                    return;
                }

                var check = CheckUpdateResponse.Deserialize(response.Substring(idx + prefix.Length));
                // updateState 0 means the camera is on the latest version and 1 means an update is
                // available; any other value counts as a failed check.
                switch (check.updateState)
                {
                    case 0:
                        state.OnlineCheckStatus = StatusValue.LatestVersion;
                        break;
                    case 1:
                        state.OnlineCheckStatus = StatusValue.Available;
                        state.NewVersion = check.softversion ?? "";
                        // Setting UpgradeUrl here is what makes the camera eligible in Upgrade.
                        state.UpgradeUrl = check.url;
                        state.Progress = ProgressValue.ReadyToUpgrade;
                        break;
                    default:
                        state.OnlineCheckStatus = StatusValue.CheckFailed;
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "CheckOnlineVersion " + authState.Cam.Name + ": " + ex.Message);
                state.OnlineCheckStatus = StatusValue.CheckFailed;
            }
        }

        /// <summary>
        /// Takes one camera through four phases, each with its own time limit: request the
        /// download, poll progress until Complete, wait for reloadflag to stop answering
        /// (shutdown), then wait for it to answer again (boot). A failed phase sets Progress to
        /// Fail and returns, and finally clears IsUpgrade on every path so the camera can be
        /// refreshed or upgraded again.
        /// </summary>
        private async Task RunUpgrade(CameraState authState, CameraUpgradeState state)
        {
            var camName = authState.Cam.Name;
            GlobalLogger.Info(_logger, "RunUpgrade start: " + camName);
            try
            {
                // Step 1: Trigger download
                var updateWc = new WebCall
                {
                    Address = authState.NetAddr,
                    Username = authState.Username,
                    Password = authState.Password,
                    Url = "/vb.htm?&updateonline=" + state.UpgradeUrl,
                    Timeout = Web.UpgradeTimeout,
                };
                var updateResult = await Web.ExecWebCall(updateWc);
                // The reply must contain "UW " followed directly by "OK "; anything else,
                // including no reply, fails the upgrade before polling starts.
                if (updateResult == null || !updateResult.Contains("UW "))
                {
                    GlobalLogger.Info(_logger, "RunUpgrade " + camName + ": updateonline no UW, result=" + updateResult);
                    state.Progress = ProgressValue.Fail;
                    return;
                }

                var afterUw = updateResult.Substring(updateResult.IndexOf("UW ") + "UW ".Length);
                if (!afterUw.StartsWith("OK "))
                {
                    GlobalLogger.Info(_logger, "RunUpgrade " + camName + ": updateonline not OK, result=" + afterUw);
                    state.Progress = ProgressValue.Fail;
                    return;
                }

                // Step 2: Poll progress
                var downloadStart = DateTime.Now;
                var lastProgress = "";
                var lastProgressChangeTime = DateTime.Now;

                // Polls once a second, for at most MaxDownloadSeconds in total, whatever the stall
                // check finds.
                while ((DateTime.Now - downloadStart).TotalSeconds < MaxDownloadSeconds)
                {
                    await Task.Delay(1000);

                    var progressWc = new WebCall
                    {
                        Address = authState.NetAddr,
                        Username = authState.Username,
                        Password = authState.Password,
                        Url = "/vb.htm?&updateprogress",
                        Timeout = Web.ProcessTimeout,
                        LogErr = false
                    };
                    // The stall check below runs on every poll, even when this call returns
                    // nothing, so a camera that stops answering or repeats the same value fails
                    // after MaxProgressStallSeconds. E.g. a value that last changed at second 40
                    // fails on the first poll at or after second 220.
                    var progressResult = await Web.ExecWebCall(progressWc);

                    // Stall detection (based on last progress change)
                    if ((DateTime.Now - lastProgressChangeTime).TotalSeconds >= MaxProgressStallSeconds)
                    {
                        GlobalLogger.Info(_logger, "RunUpgrade " + camName + ": progress stalled at " + lastProgress);
                        state.Progress = ProgressValue.Fail;
                        return;
                    }

                    if (progressResult != null && progressResult.Contains("updateprogress="))
                    {
                        var after = progressResult.Substring(progressResult.IndexOf("updateprogress=") + "updateprogress=".Length).Trim();
                        // An empty value after the marker is ignored and does not count as a
                        // change.
                        if (string.IsNullOrEmpty(after)) continue;
                        if (after != lastProgress)
                        {
                            lastProgress = after;
                            lastProgressChangeTime = DateTime.Now;
                        }
                        state.Progress = after;
                        // Complete ends the polling early; any other value is stored as the
                        // displayed progress.
                        if (after == ProgressValue.Complete) break;
                    }
                }

                // Getting here without Complete means the total download time ran out.
                if (state.Progress != ProgressValue.Complete)
                {
                    GlobalLogger.Info(_logger, "RunUpgrade " + camName + ": download timeout");
                    state.Progress = ProgressValue.Fail;
                    return;
                }

                // Step 3: Wait for camera to shut down (reloadflag stops responding)
                var shutdownStart = DateTime.Now;
                var shutdownDetected = false;
                // Shutdown is inferred from the camera no longer returning a reloadflag reply;
                // both null and empty count as no reply.
                while ((DateTime.Now - shutdownStart).TotalSeconds < MaxShutdownSeconds)
                {
                    await Task.Delay(1000);
                    var reloadWc = new WebCall
                    {
                        Address = authState.NetAddr,
                        Username = authState.Username,
                        Password = authState.Password,
                        Url = "/vb.htm?&reloadflag",
                        Timeout = Web.ProcessTimeout,
                        LogErr = false
                    };
                    var reloadResult = await Web.ExecWebCall(reloadWc);
                    if (reloadResult == null || string.IsNullOrEmpty(reloadResult))
                    {
                        shutdownDetected = true;
                        GlobalLogger.Info(_logger, "RunUpgrade " + camName + ": shutdown detected");
                        break;
                    }
                }
                if (!shutdownDetected)
                {
                    GlobalLogger.Info(_logger, "RunUpgrade " + camName + ": shutdown timeout");
                    state.Progress = ProgressValue.Fail;
                    return;
                }

                // Step 4: Wait for camera to boot back up (reloadflag responds again)
                var bootStart = DateTime.Now;
                var bootDetected = false;
                // Boot is inferred from the first non-empty reloadflag reply; its timer starts
                // only after shutdown was detected.
                while ((DateTime.Now - bootStart).TotalSeconds < MaxBootSeconds)
                {
                    await Task.Delay(1000);
                    var reloadWc = new WebCall
                    {
                        Address = authState.NetAddr,
                        Username = authState.Username,
                        Password = authState.Password,
                        Url = "/vb.htm?&reloadflag",
                        Timeout = Web.ProcessTimeout,
                        LogErr = false
                    };
                    var reloadResult = await Web.ExecWebCall(reloadWc);
                    if (reloadResult != null && !string.IsNullOrEmpty(reloadResult))
                    {
                        bootDetected = true;
                        GlobalLogger.Info(_logger, "RunUpgrade " + camName + ": boot detected");
                        break;
                    }
                }
                if (!bootDetected)
                {
                    GlobalLogger.Info(_logger, "RunUpgrade " + camName + ": boot timeout");
                    state.Progress = ProgressValue.Fail; 
                    return;
                }

                GlobalLogger.Info(_logger, "RunUpgrade " + camName + ": success");
                // Success is set only once the camera is back up, unlike Complete, which marks
                // only the finished download.
                state.Progress = ProgressValue.Success;
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "RunUpgrade " + camName + ": " + ex.Message);
                state.Progress = ProgressValue.Fail;
            }
            finally
            {
                state.IsUpgrade = false;
            }
        }
    }
}
