/*
 * Helpers for the add-in that run Security Center report queries and entity lookups through the
 * SDK engine or workspace. Each query is created from the report manager, given its filters and
 * awaited by wrapping the Begin/End pair with Task.Factory.FromAsync. Camera selection combines an
 * entity-cache pass with a status query, and the secondary-stream check compares logical ids
 * within one unit. The event argument types at the end carry camera and role changes to
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Workspace;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Collections;
using Genetec.Sdk.Media;
using Genetec.Sdk.Media.Reader;
using Genetec.Sdk.Actions.CustomAction;
using Genetec.Sdk.Queries;

namespace SmartSearch.Plugin.Common
{
    public sealed class Common
    {
        /// <summary>
        /// 记录当前程序集的 build 时间、厂商名和路径。
        /// </summary>
        public static void LogBuildInfo()
        {
            try
            {
                // Location is empty for an assembly loaded from bytes; File.Exists then fails and
                // the build time falls back to DateTime.MinValue.
                var location = Assembly.GetExecutingAssembly().Location;
                var buildTime = System.IO.File.Exists(location) ? System.IO.File.GetLastWriteTime(location) : DateTime.MinValue;
                StaticLogger.Info($"SearchModule.Load manufacturer={Global.ManufacturerName} build={buildTime:yyyy-MM-dd HH:mm:ss} dll={location}");
            }
            catch (Exception ex)
            {
                // Any failure is only logged, so collecting build info can never stop the module
                // from loading.
                StaticLogger.Error($"LogBuildInfo Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs an entity configuration query limited to video units and finishes when the query
        /// completes; its result is not returned.
        /// </summary>
        public static async Task LoadCameras(IEngine engine)
        {
            EntityConfigurationQuery rc = (EntityConfigurationQuery)engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration);
            rc.EntityTypeFilter.Add(EntityType.VideoUnit);
            await Task.Factory.FromAsync<QueryCompletedEventArgs>(rc.BeginQuery, rc.EndQuery, null);
        }

        public static async Task<byte[]> GetThumbnail(IEngine engine, Guid cameraId, DateTime date, int width)
        {
            if (cameraId == Guid.Empty) return Array.Empty<byte>();

            Genetec.Sdk.Queries.Video.VideoThumbnailQuery query = (Genetec.Sdk.Queries.Video.VideoThumbnailQuery)engine.ReportManager.CreateReportQuery(ReportType.VideoThumbnail);
            // Asks for one thumbnail at the given width in a 400 ms window centred on the date,
            // from 200 ms before to 200 ms after.
            query.AddTimestampRange(cameraId, date.AddMilliseconds(-200), date.AddMilliseconds(200), 1, width);
            var result = await Task.Factory.FromAsync<QueryCompletedEventArgs>(query.BeginQuery, query.EndQuery, null);
            // Only the first row is used. If its Thumbnail column is not a byte array, the as cast
            // yields null rather than an empty array.
            foreach (DataRow dr in result.Data.Rows)
            {
                DateTime ts = (DateTime)dr["Timestamp"];
                DateTime lastFrame = (DateTime)dr["LatestFrame"];
                return dr["Thumbnail"] as byte[];
            }
            // An empty array, not null, means no frame was found in the window.
            return Array.Empty<byte>();
        }

        public static async Task<byte[]> GetThumbnail(IEngine engine, Guid cameraId, int width)
        {
            if (cameraId == Guid.Empty) return Array.Empty<byte>();

            // 1. 从 SDK 拿 camera 最后一段录制的开始时间（PlaybackSequence.Range.StartTime）
            var querier = PlaybackSequenceQuerier.CreateVideoQuerier(engine, cameraId);
            // The range covers everything recorded up to now, so any sequence the camera has
            // recorded can be found.
            var timeRange = new DateTimeRange(DateTime.MinValue, DateTime.Now);
            using var cts = new CancellationTokenSource();
            var sequences = await querier.QuerySequencesAsync(timeRange, cts.Token);
            // A camera with no recordings gives an empty array without running a thumbnail query.
            if (!sequences.Any()) return Array.Empty<byte>();

            // 2. 委托给带 date 的重载
            return await GetThumbnail(engine, cameraId,
                sequences.Last().Range.StartTime, width);
        }

        /// <summary>
        /// 批量拉取摄像头配置。
        /// </summary>
        public static async Task<DataTable> GetCameraConfigurations(IEngine engine, List<Guid> cameraIds)
        {
            Genetec.Sdk.Queries.CameraConfigurationQuery query =
                (Genetec.Sdk.Queries.CameraConfigurationQuery)engine.ReportManager
                    .CreateReportQuery(ReportType.CameraConfiguration);
            // Every id goes into one query, so the returned table holds all requested cameras in a
            // single round trip.
            foreach (var id in cameraIds) query.Cameras.Add(id);
            QueryCompletedEventArgs r = await Task.Factory.FromAsync<QueryCompletedEventArgs>(query.BeginQuery, query.EndQuery, null);
            return r.Data;
        }

        public static bool IsVersion8X(VideoUnit u)
        {
            string version = u?.FirmwareVersion;
            if (string.IsNullOrWhiteSpace(version)) return false;
            var parts = version.Split('.');
            if (parts.Length < 2) return false;
            // Only the second dot-separated part is read: "5.8.1" gives 8 and returns true, "8.2"
            // gives 2 and returns false, and "9" has no second part and returns false.
            return int.TryParse(parts[1], out var minor) && minor >= 8;
        }

        /// <summary>
        /// True when the camera is not the lowest-numbered stream of a two-camera unit, i.e. a
        /// secondary stream; any other camera count returns false.
        /// </summary>
        public static bool IsCameraInvalid(Workspace workspace, Camera camera, VideoUnit u = null)
        {
            if (u == null)
            {
                u = workspace.Sdk.GetEntity(camera.Unit) as VideoUnit;
                if (u == null)
                    return false; // unit no longer exists
            }

            var cameras = u.Cameras;
            if (cameras.Count != 2)
                return false;

            // A missing logical id counts as 0, both here and for the unit's other camera.
            var logicalId = camera.LogicalId ?? 0;
            var minLogicalId = -1;

            foreach (var c in cameras)
            {
                var curLogicalId = 0;
                // The camera's own id is taken from the passed object, so it is counted even if
                // the SDK has not cached it yet.
                if (c == camera.Guid)
                    curLogicalId = logicalId;
                else if (workspace.Sdk.GetEntity(c) is Camera cam)
                    curLogicalId = cam.LogicalId ?? 0;
                else
                    continue; // 该 camera 尚未同步到 SDK，跳过

                if (minLogicalId == -1 || minLogicalId > curLogicalId)
                    minLogicalId = curLogicalId;
            }
            // Example: logical ids 0 and 1 give a minimum of 0, so the camera with id 1 is invalid
            // and the one with id 0 is not. If the other camera was skipped, the minimum is the
            // camera's own id and the result is false.
            return logicalId > minLogicalId;
        }

        public static bool IsSpeakerValid(VideoUnit u)
        {
            return ContainsSpeaker(u.Manufacturer) || ContainsSpeaker(u.Model);
        }

        /// <summary>
        /// Case-insensitive substring match, so "Speaker" or "IP-SPEAKER" both count; null or empty
        /// text does not.
        /// </summary>
        private static bool ContainsSpeaker(string s) =>
            !string.IsNullOrEmpty(s) && s.IndexOf("speaker", StringComparison.OrdinalIgnoreCase) >= 0;

        public static async Task<List<Camera>> GetCameras(Workspace workspace, bool speaker = false)
        {

            List<Camera> cameras = new();
            List<Guid> excludedEntities = new();

            // Phase 1: SDK 层筛选（不 await）
            var candidates = workspace.Sdk.GetEntities(EntityType.Camera).OfType<Camera>().ToDictionary(cam => cam.Guid);
            Debug.Print($">>> GetCameras candidates: {candidates.Count}");

            candidates.Values.Where(cam =>
            {
                // A camera whose unit is not a VideoUnit in the SDK is excluded.
                if (workspace.Sdk.GetEntity(cam.Unit) is VideoUnit u)
                {
                    if (Global.IsManufacturerValid(u.Manufacturer))
                        return true;

                    // Speaker units are accepted only when the caller asks for them; a valid
                    // manufacturer is accepted either way.
                    if (speaker && IsSpeakerValid(u))
                        return true;
                }

                excludedEntities.Add(cam.Guid);
                return false;
            }).ToList().ForEach(cameras.Add);

            Debug.Print($">>> GetCameras requests: {excludedEntities.Count}");

            // Phase 2: 域筛选（await FromAsync）
            if (candidates.Count > 0)
            {
                // The status query covers every candidate, not just the accepted ones, and is
                // awaited before any Online flag is read.
                ReportQuery rc = workspace.Sdk.ReportManager.CreateReportQuery(ReportType.Status);
                rc.EntityTypeFilter.Add(EntityType.Camera);
                rc.EntityFilter.Add(candidates.Keys);

                await Task.Factory.FromAsync(rc.BeginQuery, rc.EndQuery, null);
                Debug.Print($">>> GetCameras final step 2: cameral count = {cameras.Count}");

                // Every accepted camera is a candidate, so the lookup finds it; an offline one is
                // removed.
                foreach (var id in cameras.Select(c => c.Guid).ToList())
                {
                    if (!candidates.TryGetValue(id, out var cam) || !cam.Online)
                    {
                        Debug.Print($">>> GetCameras remove: {id}");
                        cameras.Remove(cam);
                    }
                }
            }

            return cameras;
        }

        /// <summary>
        /// 获取 IP HOST PORT
        /// </summary>
        /// <returns></returns>
        public static string GetNetAddr(VideoUnit unit)
        {
            var type = unit.GetType();
            // The secure settings are read through reflection. A missing SecureConnection property
            // counts as false and a missing SecureCommandPort as 443.
            var secure = (bool?)type.GetProperty("SecureConnection")?.GetValue(unit) ?? false;
            var port = (int?)type.GetProperty("SecureCommandPort")?.GetValue(unit) ?? 443;

            if (secure)
                return $"https://{unit.IPAddress}:{port}";

            // The plain-HTTP address always uses CommandPort, whatever secure port was read.
            return $"http://{unit.IPAddress}:{unit.CommandPort}";
        }

        /// <summary>
        /// 修改Action对应的角色
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="role"></param>
        /// <param name="dicAction"></param>
        public static void SetActionEventRecipient(Entity entity, Guid role, Dictionary<Guid, object> dicAction = null)
        {
            var collection = entity?.EventToActions;
            if (collection == null)
                return;

            // Matches are gathered first, so the collection is not changed while it is being
            // enumerated.
            List<(EventToAction item, CustomAction action)> toUpdate = null;

            foreach (var item in collection)
            {
                if (item.Action.Type != Genetec.Sdk.ActionType.CustomAction)
                    continue;

                if (item.Action is CustomAction action && dicAction != null && dicAction.ContainsKey(action.CustomActionType))
                {
                    action.Recipient = role;
                    (toUpdate ??= new()).Add((item, action));
                }
            }

            if (toUpdate != null)
            {
                foreach (var (item, action) in toUpdate)
                {
                    // Each rule is removed and added again with the same event type, custom event
                    // id and condition, so the updated action is stored in the entity's
                    // event-to-action list.
                    collection.Remove(item);
                    collection.Add(item.EventType, action, item.CustomEventId, item.CustomCondition);
                }
            }
        }
    }

    /// <summary>
    /// Carries a camera that has just been added.
    /// </summary>
    public sealed class EntityMonitorCameraAddedEventArgs : EventArgs
    {
        public Camera Camera { get; }

        public EntityMonitorCameraAddedEventArgs(Camera camera)
        {
            Camera = camera;
        }
    }

    /// <summary>
    /// Carries both the id and the Camera object, so handlers still have the id if the camera
    /// object is null.
    /// </summary>
    public sealed class EntityMonitorCameraRemovedEventArgs : EventArgs
    {
        public Guid CameraId { get; }
        public Camera Camera { get; }

        public EntityMonitorCameraRemovedEventArgs(Guid cameraId, Camera camera)
        {
            CameraId = cameraId;
            Camera = camera;
        }
    }

    /// <summary>
    /// Pairs a role configuration change with Ts, a numeric value supplied by whoever raises the
    /// event.
    /// </summary>
    public sealed class EntityMonitorRoleConfigurationChangeEventArgs : EventArgs
    {
        public RoleConfigurationChange Data { get; }
        public long Ts { get; }

        public EntityMonitorRoleConfigurationChangeEventArgs(RoleConfigurationChange data, long ts)
        {
            Data = data;
            Ts = ts;
        }
    }
}
