using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Request;
using SmartSearch.Plugin.Common.Roi;
using SmartSearch.Plugin.Server.Database;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SmartSearch.Plugin.Server.CustomRequst
{
    /// <summary>
    /// Keeps each camera's ROI status (stored in roi_status) and the RoiOperations bits of the
    /// show, hide and refresh runs still going. A request sets its bit and is answered at once; the
    /// run draws or removes the camera's overlays through RoiOverlay and then clears the bit.
    /// Cameras shown are refreshed every RefreshFrequency period, never when Manually.
    /// </summary>
    internal class RoiStatusService : IDisposable
    {
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(RoiStatusService));
        private readonly IEngine _engine;
        private readonly RoiStatusDao _dao;
        private readonly CameraAuthService _cameraAuth;
        private readonly RoleConfiguration _cfg;
        private readonly ConcurrentDictionary<Guid, RoiStatus> _status = new ConcurrentDictionary<Guid, RoiStatus>();
        private readonly ConcurrentDictionary<Guid, RoiOperations> _pending = new ConcurrentDictionary<Guid, RoiOperations>();
        private readonly Timer _timer;

        public RoiStatusService(IEngine engine, RoiStatusDao dao, CameraAuthService cameraAuth, RoleConfiguration cfg)
        {
            _engine = engine;
            _dao = dao;
            _cameraAuth = cameraAuth;
            _cfg = cfg;
            RoiOverlay.Init(engine);
            _timer = new Timer(_ => RefreshShown(), null, Timeout.Infinite, Timeout.Infinite);
            Schedule();
        }

        /// <summary>
        /// The period the shown cameras are refreshed at; infinite when Manually.
        /// </summary>
        public TimeSpan RefreshPeriod { get; private set; }

        /// <summary>
        /// Stored rows replace the kept statuses; a failed read leaves them as they are.
        /// </summary>
        public void Load()
        {
            foreach (var row in _dao.LoadAll())
                _status[row.Key] = (RoiStatus)row.Value;
            GlobalLogger.Info(_logger, $"Loaded {_status.Count} roi status");
        }

        /// <summary>
        /// Arms the periodic refresh from RefreshFrequency as it is now; an unchanged period keeps
        /// the timer running as it was.
        /// </summary>
        public void Schedule()
        {
            TimeSpan period = Period(_cfg.RefreshFrequency);
            if (period == RefreshPeriod) return;
            RefreshPeriod = period;
            _timer.Change(period, period);
        }

        internal static TimeSpan Period(RefreshFrequencyKind kind)
        {
            switch (kind)
            {
                case RefreshFrequencyKind.Every10Minutes: return TimeSpan.FromMinutes(10);
                case RefreshFrequencyKind.Every30Minutes: return TimeSpan.FromMinutes(30);
                case RefreshFrequencyKind.Every1Hour: return TimeSpan.FromHours(1);
                case RefreshFrequencyKind.Every24Hour: return TimeSpan.FromHours(24);
                default: return Timeout.InfiniteTimeSpan;
            }
        }

        public byte[] Get(byte[] data)
        {
            var req = JsonMessage<RoiStatusReq>.Deserialize(data);
            return Entry(req.guid).Serialize();
        }

        /// <summary>
        /// The new status is kept and stored at once, so the reply already shows it with its
        /// pending bit.
        /// </summary>
        public byte[] SetStatus(byte[] data)
        {
            var req = JsonMessage<RoiStatusReq>.Deserialize(data);
            _status[req.guid] = req.status;
            _dao.Save(req.guid, (int)req.status);
            return Start(req.guid, req.status == RoiStatus.Show ? RoiOperations.Show : RoiOperations.Hide);
        }

        public byte[] Refresh(byte[] data)
        {
            var req = JsonMessage<RoiStatusReq>.Deserialize(data);
            return Start(req.guid, RoiOperations.Refresh);
        }

        private GetRoiStatusResp Entry(Guid camId)
        {
            // A camera with no row is hidden, as the column's default 0 says.
            _status.TryGetValue(camId, out var status);
            _pending.TryGetValue(camId, out var operation);
            return new GetRoiStatusResp { status = status, operation = operation };
        }

        private byte[] Start(Guid camId, RoiOperations op)
        {
            _pending.AddOrUpdate(camId, op, (_, old) => old | op);
            byte[] reply = Entry(camId).Serialize();
            Task.Run(() => Run(camId, op));
            return reply;
        }

        /// <summary>
        /// Hide removes the camera's ROI overlays; show and refresh draw them again from the
        /// camera's configured regions with its kept status.
        /// </summary>
        private async Task Run(Guid camId, RoiOperations op)
        {
            try
            {
                CameraState state = _cameraAuth.GetState(camId);
                if (state != null)
                {
                    _status.TryGetValue(camId, out var status);
                    if (op == RoiOperations.Hide)
                        await RoiOverlay.SetStatus(state.Cam, RoiStatus.Hide);
                    else
                        await RoiOverlay.Refresh(_engine, state.Cam, state.MsType, state.NetAddr, state.Username, state.Password, status, op == RoiOperations.Refresh);
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"Roi {op} failed for {camId}: {ex.Message}");
            }
            finally
            {
                _pending.AddOrUpdate(camId, RoiOperations.None, (_, old) => old & ~op);
            }
        }

        private void RefreshShown()
        {
            foreach (Guid camId in _status.Where(s => s.Value == RoiStatus.Show).Select(s => s.Key).ToList())
                Start(camId, RoiOperations.Refresh);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
