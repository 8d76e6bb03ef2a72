using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Request;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SmartSearch.Plugin.Client
{
    /// <summary>
    /// The role's ROI status of every valid camera, polled with get.roi.status once a second.
    /// The show, hide and refresh requests are answered with the camera's new entry, which is kept
    /// the same way. StatusChanged is raised, off the UI thread, for a camera whose entry changed.
    /// </summary>
    internal static class RoiStatusCache
    {
        private const int PollIntervalMs = 1000;

        private static readonly ConcurrentDictionary<Guid, GetRoiStatusResp> s_entries = new ConcurrentDictionary<Guid, GetRoiStatusResp>();
        private static CancellationTokenSource s_cts;

        public static IReadOnlyDictionary<Guid, GetRoiStatusResp> Entries => s_entries;

        public static event Action<Guid, GetRoiStatusResp> StatusChanged;

        public static void Start()
        {
            if (s_cts != null) return;
            s_cts = new CancellationTokenSource();
            _ = PollAsync(s_cts.Token);
        }

        public static void Stop()
        {
            s_cts?.Cancel();
            s_cts = null;
            s_entries.Clear();
        }

        public static Task SetStatusAsync(Guid camId, RoiStatus status)
        {
            return SendAsync("set.roi.status", camId, status);
        }

        public static Task RefreshDataAsync(Guid camId)
        {
            return SendAsync("refresh.roi.data", camId, RoiStatus.Hide);
        }

        private static async Task PollAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var cameras = Global.EntityMonitor?.ValidCameras.Keys.ToList() ?? new List<Guid>();
                foreach (Guid camId in cameras)
                {
                    if (token.IsCancellationRequested) return;
                    await SendAsync("get.roi.status", camId, RoiStatus.Hide);
                }
                try
                {
                    await Task.Delay(PollIntervalMs, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// No reply (no role, role offline, send failed) leaves the entry as it was.
        /// </summary>
        private static async Task SendAsync(string cmd, Guid camId, RoiStatus status)
        {
            try
            {
                var monitor = Global.EntityMonitor;
                if (monitor == null) return;
                byte[] value = await monitor.SendToRoleAsync(cmd, new RoiStatusReq { guid = camId, status = status }.Serialize());
                if (value == null) return;
                var data = JsonMessage<GetRoiStatusResp>.Deserialize(value);
                if (s_entries.TryGetValue(camId, out var old) && old.status == data.status && old.operation == data.operation) return;
                s_entries[camId] = data;
                StatusChanged?.Invoke(camId, data);
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, $"RoiStatusCache {cmd} {camId} failed: {ex.Message}");
            }
        }
    }
}
