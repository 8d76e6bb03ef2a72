using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Plugin;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Request;
using SmartSearch.Plugin.Server.CustomAction;
using SmartSearch.Plugin.Server.Database;
using System;
using System.Text;
using System.Threading.Tasks;

namespace SmartSearch.Plugin.Server.CustomRequst
{
    /// <summary>
    /// Creates and wires the role's services and answers the clients' ReqBytes requests, one
    /// command string per service method. The configuration it is given is changed in place, since
    /// the executor and the server service keep the same instance.
    /// </summary>
    internal class RoleRequest : IDisposable
    {
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(RoleRequest));
        private readonly IEngine _engine;
        private readonly DatabaseService _db;
        private readonly Role _role;
        private readonly RoleConfiguration _cfg;

        public CameraAuthService CameraAuth { get; private set; }
        public AudioFileService AudioFile { get; private set; }
        public PresetDataService PresetData { get; private set; }
        public ActionExecutor ActionExecutor { get; private set; }
        public ActionDataService ActionData { get; private set; }
        public CameraUpgradeService Upgrade { get; private set; }
        public ServerService Server { get; private set; }
        public ActionDescriptorUpdater Descriptors { get; private set; }
        public RoiStatusService Roi { get; private set; }

        public RoleRequest(IEngine engine, DatabaseService db, Role role, RoleConfiguration cfg)
        {
            _engine = engine;
            _db = db;
            _role = role;
            _cfg = cfg;
        }

        public void OnPluginLoaded()
        {
            GlobalLogger.Info(_logger, "OnPluginLoaded");
            CameraAuth = new CameraAuthService(_engine, _db.CameraAuthDao);
            AudioFile = new AudioFileService(_db.AudioFileDao);
            PresetData = new PresetDataService(_db.PresetDataDao);
            ActionExecutor = new ActionExecutor(_engine, CameraAuth, AudioFile, _cfg);
            ActionData = new ActionDataService(_db.ActionDataDao, ActionExecutor, PresetData, OnConfigChanged);
            // A preset is kept only when the action it points at exists.
            PresetData.ActionValidator = id => ActionData.Get(id) != null;
            Upgrade = new CameraUpgradeService(CameraAuth);
            Server = new ServerService(_cfg);
            Descriptors = new ActionDescriptorUpdater(_engine, ActionData, PresetData);
            Roi = new RoiStatusService(_engine, _db.RoiStatusDao, CameraAuth, _cfg);

            _db.RoleDatabase.DatabaseStateChanged += OnDatabaseStateChanged;
            _engine.RequestManager.AddRequestHandler<ReqBytes, RespBytes>(OnRequest);
        }

        /// <summary>
        /// Once the database is connected the caches are dropped and read again from it.
        /// </summary>
        private void OnDatabaseStateChanged(DatabaseState state)
        {
            if (state != DatabaseState.Connected)
                return;
            ActionData.Clear();
            PresetData.Clear();
            AudioFile.Clear();
            CameraAuth.Clear();
            ActionData.Load();
            PresetData.Load();
            AudioFile.Load();
            CameraAuth.Load();
            Descriptors.Update(load: true);
            Roi.Load();
        }

        private async void OnRequest(ReqBytes request, RequestCompletion<RespBytes> completion)
        {
            completion.SetResponse(new RespBytes(await Dispatch(request.Cmd, request.Value)));
        }

        /// <summary>
        /// A command that fails is logged and answered: a get with no value, so the client keeps
        /// its cache, anything else with ExecFail.
        /// </summary>
        internal async Task<byte[]> Dispatch(string cmd, byte[] data)
        {
            try
            {
                switch (cmd)
                {
                    case "get.cam.status": return CameraAuth.GetList();
                    case "set.cam.auth":
                        CameraAuth.SetAuth(data);
                        _cfg.TsCamAuth = NextTs(_cfg.TsCamAuth);
                        return SaveConfig();
                    case "refresh.cam.status":
                        CameraAuth.Refresh();
                        return ExecResult.Ok();
                    case "exec.unified_auth": return await CameraAuth.SyncUnifiedAuth(data);
                    case "get.action.list": return ActionData.GetList();
                    case "set.action.data": return Updated(ActionData.Set(data));
                    case "del.action.data": return Updated(ActionData.Delete(data));
                    case "test.action.data": return await ActionData.Test(data);
                    case "exec.action": return await ActionData.Exec(data);
                    case "get.preset.list": return PresetData.GetList();
                    case "set.preset.data": return Updated(PresetData.Set(data));
                    case "del.preset.data": return Updated(PresetData.Delete(data));
                    case "get.audio.file": return AudioFile.GetList();
                    case "upload.audio.file":
                        AudioFile.Upload(data);
                        return ExecResult.Ok();
                    case "del.audio.file":
                        AudioFile.Delete(data);
                        return ExecResult.Ok();
                    case "update.role.config": return UpdateRoleConfig(data);
                    case "get.server.info": return Server.Get();
                    case "get.upgrade.status": return Upgrade.GetList();
                    case "refresh.upgrade.status": return Upgrade.Refresh(data);
                    case "start.upgrade": return Upgrade.Upgrade(data);
                    case "get.roi.status": return Roi.Get(data);
                    case "set.roi.status": return Roi.SetStatus(data);
                    case "refresh.roi.data": return Roi.Refresh(data);
                }
                GlobalLogger.Info(_logger, $"Dispatch unknown command {cmd}");
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"Dispatch {cmd} failed: {ex}");
            }
            return cmd != null && cmd.StartsWith("get.") ? null : ExecResult.Fail(StatusValue.ExecFail);
        }

        /// <summary>
        /// Only the fields the client set are applied; TsConfig takes exactly the client's ts, which
        /// its settings page compares to ignore the echo of its own upload.
        /// </summary>
        private byte[] UpdateRoleConfig(byte[] data)
        {
            var r = JsonMessage<UpdateRoleConfig>.Deserialize(data);
            _cfg.TsConfig = r.ts;
            if (r.tileShow.HasValue) _cfg.TileShow = r.tileShow.Value;
            if (r.refreshFrequency.HasValue) _cfg.RefreshFrequency = r.refreshFrequency.Value;
            Roi.Schedule();
            if (r.lpr != null)
            {
                _cfg.LprEnable = r.lpr.enable;
                _cfg.LprPort = r.lpr.httpPort;
                _cfg.LprUseHttps = r.lpr.useHttps;
                _cfg.LprServerAddress = r.lpr.serverAddress;
            }
            // An empty name clears the voice; null leaves it.
            if (r.voiceName != null) _cfg.VoiceName = r.voiceName;
            return SaveConfig();
        }

        /// <summary>
        /// Actions or presets changed: the platform's custom action types follow them.
        /// </summary>
        private byte[] Updated(byte[] reply)
        {
            Descriptors.Update();
            return reply;
        }

        /// <summary>
        /// A camera was dropped from actions and presets: a new TsConfig makes the clients reload
        /// them.
        /// </summary>
        private void OnConfigChanged()
        {
            _cfg.TsConfig = NextTs(_cfg.TsConfig);
            SaveConfig();
            Descriptors.Update();
        }

        /// <summary>
        /// Stores the configuration on the role, which tells every client, and returns its text.
        /// </summary>
        private byte[] SaveConfig()
        {
            string text = _cfg.Serialize();
            _role.SpecificConfiguration = text;
            return Encoding.UTF8.GetBytes(text);
        }

        private static long NextTs(long ts) => Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ts + 1);

        public void Dispose()
        {
            _engine.RequestManager.RemoveRequestHandler<ReqBytes, RespBytes>(OnRequest);
            _db.RoleDatabase.DatabaseStateChanged -= OnDatabaseStateChanged;
            ActionData?.Dispose();
            Roi?.Dispose();
            CameraAuth?.Dispose();
        }
    }
}
