/*
 * Keeps a concurrent cache of per-camera CameraState objects in step with the entity monitor's add
 * and remove events and with credentials stored through the DAO. Load fills the cache once: it
 * initializes the monitor, deletes stored credentials for cameras the monitor no longer lists,
 * creates states for engine cameras that CameraState.New accepts, applies stored credentials and
 * arms a 30-second timer. SetAuth, Refresh and SyncUnifiedAuth call Load first, so a request that
 * arrives before loading still sees a filled cache. Each timer tick re-checks every state in retry
 * mode. Clear stops the timer and resets the loaded flag so the next Load rebuilds the cache, and
 * Dispose unsubscribes and then clears.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Request;
using SmartSearch.Plugin.Server.Database;

namespace SmartSearch.Plugin.Server.CustomRequst
{
	internal class CameraAuthService : IDisposable
	{
		private readonly IEngine _engine;
		private readonly CameraAuthDao _dao;
		/// <summary>
		/// Guards Load so it does its work once; only Clear resets it.
		/// </summary>
		private bool _loaded;
		private Timer _timer;
		/// <summary>
		/// A 0/1 flag changed through Interlocked so that overlapping timer ticks do not run
		/// CheckAllAuth twice.
		/// </summary>
		private int _checking;
		private bool _disposed;
		private ConcurrentDictionary<Guid, CameraState> _cache = new ConcurrentDictionary<Guid, CameraState>();
		public CameraAuthService(IEngine engine, CameraAuthDao dao)
		{
			_engine = engine;
			_dao = dao;
			Global.EntityMonitor.ValidCameraAdded += OnValidCameraAdded;
			Global.EntityMonitor.ValidCameraRemoved += OnValidCameraRemoved;
			// Created with due time and period of -1 (infinite), so the timer stays disabled until
			// Load arms it.
			_timer = new Timer(_ => CheckAllAuth(), null, -1, -1);
		}

		private void CheckAllAuth()
		{
			// If a previous tick is still running, this tick returns at once.
			if (Interlocked.CompareExchange(ref _checking, 1, 0) != 0)
			{
				return;
			}

			try
			{
				foreach (CameraState state in _cache.Values)
				{
					// Retry mode skips states already Registered and does not queue a recheck for
					// a state that is busy.
					state.CheckAuth(true);
				}
			}
			finally
			{
				Interlocked.Exchange(ref _checking, 0);
			}
		}

		private void OnValidCameraAdded(object sender, EntityMonitorCameraAddedEventArgs e)
		{
			Camera cam = e.Camera;
			if (cam == null)
			{
				return;
			}

			// A duplicate add is ignored, and the existing state keeps its online-change
			// subscription.
			if (_cache.ContainsKey(cam.Guid))
			{
				GlobalLogger.Info(_logger, "Camera:" + cam.Name + " has exist");
				return;
			}

			// New returns null when the unit is not a VideoUnit or its manufacturer is rejected;
			// such cameras are never cached.
			CameraState state = CameraState.New(_engine, cam, _dao);
			if (state == null)
			{
				GlobalLogger.Info(_logger, "Camera:" + cam.Name + " invalid");
				return;
			}

			_cache[state.Guid] = state;
		}

		private void OnValidCameraRemoved(object sender, EntityMonitorCameraRemovedEventArgs e)
		{
			// Stored credentials are deleted and the handler detached only for cameras that were
			// cached.
			if (_cache.TryRemove(e.CameraId, out CameraState state))
			{
				_dao.Delete(e.CameraId);
				state.Remove();
			}
		}

		public void Clear()
		{
			// Each state detaches its IsOnlineChanged handler before the cache drops it.
			foreach (CameraState c in _cache.Values)
			{
				c.Remove();
			}
			_cache.Clear();
			_loaded = false;
			// The null-conditional matters because Dispose sets _timer to null before it calls
			// Clear.
			_timer?.Change(-1, -1);
		}

		public void Load()
		{
			if (_loaded)
			{
				return;
			}

			_loaded = true;

			Global.EntityMonitor.Initialize();

			Dictionary<Guid, (string username, string password, string devType)> credentials = _dao.LoadAll();

			// Credential rows whose id is not among the monitor's valid cameras are deleted from
			// the store and from the local dictionary. For example, 5 rows with 1 unknown id leave
			// 4 and removed = 1.
			HashSet<Guid> liveIds = new HashSet<Guid>(Global.EntityMonitor.ValidCameras.Keys);
			int removed = 0;
			// ToList takes a snapshot of the keys, so removing from credentials inside the loop
			// does not change the collection being enumerated.
			foreach (Guid staleId in credentials.Keys.Where(id => !liveIds.Contains(id)).ToList())
			{
				GlobalLogger.Info(_logger, $"Prune stale cam_auth: {staleId}");
				_dao.Delete(staleId);
				credentials.Remove(staleId);
				removed += 1;
			}

			// Iterates over the engine's cameras, not the monitor's set, and reuses any state
			// already cached.
			foreach (Camera cam in _engine.GetEntities(EntityType.Camera).OfType<Camera>())
			{
				if (!_cache.TryGetValue(cam.Guid, out CameraState state))
				{
					state = CameraState.New(_engine, cam, _dao);
					if (state == null)
					{
						continue;
					}

					_cache[cam.Guid] = state;
				}
				if (credentials.TryGetValue(cam.Guid, out var cred))
				{
					// An empty stored device type leaves MsType as it is.
					if (!string.IsNullOrEmpty(cred.devType))
					{
						state.SetMsType(cred.devType);
					}

					state.SetAuth(cred.username, cred.password);
				}
				else
				{
					// Cameras with no stored record get null credentials, which makes CheckAuth
					// set their status to NoAuth.
					state.SetAuth(null, null);
				}
			}

			GlobalLogger.Info(_logger, $"Loaded {_cache.Count} camera, {credentials.Count} auth records (pruned {removed})");

			// Starts the periodic check 30 s after loading and repeats it every 30 s.
			_timer.Change(30 * 1000, 30 * 1000);
		}

		public void SetAuth(byte[] data)
		{
			SetCamAuth request = JsonMessage<SetCamAuth>.Deserialize(data);
			// A null request or an empty camera list returns before Load runs.
			if (string.IsNullOrEmpty(request?.cams))
			{
				return;
			}

			Load();
			// Ids are comma-separated; entries that do not parse or are not cached are skipped
			// without notice.
			string[] pars = request.cams.Split(',');
			foreach (string p in pars)
			{
				if (Guid.TryParse(p.Trim(), out Guid guid))
				{
					if (_cache.TryGetValue(guid, out CameraState state))
					{
						// Saves only when the pair differs from the current one; resending the
						// same pair triggers a recheck but no write.
						if (state.SetAuth(request.username, request.password))
						{
							_dao.Save(guid, request.username, request.password);
						}
					}
				}
			}
		}

		public void Refresh()
		{
			Load();
			foreach (CameraState state in _cache.Values)
			{
				// Without retry, even Registered cameras are checked again, and a busy camera
				// queues one more check.
				state.CheckAuth();
			}
		}

		public byte[] GetList()
		{
			// Builds a snapshot of every cached state, stored password included, and serializes
			// it.
			GetCamStatus list = new GetCamStatus()
			{
				list = _cache.Values.Select(s =>
					new CamStatus()
					{
						guid = s.Guid,
						camera = s.Cam.Name,
						model = s.Unit.Model,
						macAddr = s.Unit.MacAddress.ToString(),
						netAddr = s.NetAddr,
						archiver = s.Unit.ArchiverRole.Name,
						username = s.Username,
						password = s.Password,
						status = s.Status,
						msType = s.MsType,
					}
				).ToList()
			};
			return list.Serialize();
		}

		public CameraState GetState(Guid guid)
		{
			// Returns null for an id that is not cached.
			_cache.TryGetValue(guid, out CameraState state);
			return state;
		}

		public IEnumerable<CameraState> GetAllStates()
		{
			return _cache.Values;
		}

		private static readonly Logger _logger =
			Logger.CreateClassLogger(typeof(CameraAuthService));

		public async Task<byte[]> SyncUnifiedAuth(byte[] data)
		{
			ExecUnifiedAuth req = JsonMessage<ExecUnifiedAuth>.Deserialize(data);
			if (req == null || string.IsNullOrEmpty(req.cams))
			{
				// Missing input still produces a response, with an empty results list.
				return new ExecUnifiedAuthResponse { results = new List<UnifiedAuthResult>() }.Serialize();
			}

			Load();

			// Ids are semicolon-separated here, unlike SetAuth's commas. Invalid ids are dropped
			// and duplicates collapsed; "a;;a;x" with only a valid yields one id.
			List<Guid> camIds = req.cams.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(s =>
				{
					bool ok = Guid.TryParse(s.Trim(), out Guid g);
					return new { ok, g };
				})
				.Where(x => x.ok)
				.Select(x => x.g)
				.Distinct()
				.ToList();

			GlobalLogger.Info(_logger, $"SyncUnifiedAuth cams:{camIds.Count} enable:{req.enable}");

			// Runs the cameras concurrently; WhenAll returns the results in the same order as
			// camIds.
			UnifiedAuthResult[] results = await Task.WhenAll(camIds.Select(id => SyncOneAsync(id, req.enable)));

			var list = (results ?? Array.Empty<UnifiedAuthResult>()).ToList();
			// The list is empty only when no id parsed, because each id yields exactly one result.
			if (list.Count == 0)
			{
				GlobalLogger.Info(_logger, $"SyncUnifiedAuth cams:{camIds.Count} enable:{req.enable} resulte count is empty");
			}

			return new ExecUnifiedAuthResponse { results = list }.Serialize();
		}
		private async Task<UnifiedAuthResult> SyncOneAsync(Guid camId, int enable)
		{
			try
			{
				CameraState state = GetState(camId);
				// Checks for a missing camera, missing credentials and offline state before any
				// HTTP call is made.
				if (state == null || state.Cam == null)
				{
					return new UnifiedAuthResult { guid = camId, status = StatusValue.CameraNotFound };
				}
				if (string.IsNullOrWhiteSpace(state.Username) || string.IsNullOrWhiteSpace(state.Password))
				{
					return new UnifiedAuthResult { guid = camId, status = StatusValue.NoAuth };
				}
				if (!state.Cam.IsOnline)
				{
					return new UnifiedAuthResult { guid = camId, status = StatusValue.Offline };
				}

				// enable is inserted as a raw JSON number; 1 gives {"unifiedAuthEnable":1}.
				string body = $"{{\"unifiedAuthEnable\":{enable}}}";
				string result = await Web.ExecWebCall(new WebCall
				{
					Address = state.NetAddr,
					Username = state.Username,
					Password = state.Password,
					Method = "POST",
					Url = "/cgi-bin/admin/admin.cgi?action=set.network.more&format=json",
					Body = body,
					ContentType = "application/json",
					Timeout = Web.ApiTimeout,
				});

				// ExecWebCall returns null or strings equal to StatusValue constants, and these
				// are mapped to result statuses here.
				if (result == null)
				{
					return new UnifiedAuthResult { guid = camId, status = StatusValue.HttpFailed };
				}
				if (result == StatusValue.AuthFailed)
				{
					return new UnifiedAuthResult { guid = camId, status = StatusValue.AuthFailed };
				}
				if (result == StatusValue.Unreachable)
				{
					return new UnifiedAuthResult { guid = camId, status = StatusValue.Offline };
				}
				// Any other reply that contains "succeed" counts as success; everything else is
				// ExecFail.
				if (result.Contains("succeed"))
				{
					return new UnifiedAuthResult { guid = camId, status = StatusValue.ExecSuccess };
				}
				return new UnifiedAuthResult { guid = camId, status = StatusValue.ExecFail };
			}
			catch (Exception e)
			{
				// Exceptions are turned into ExecFail per camera, so one failure does not fault
				// the Task.WhenAll in SyncUnifiedAuth.
				_logger.TraceError(e, $"SyncOneAsync {camId} failed: {e.Message}");
				return new UnifiedAuthResult { guid = camId, status = StatusValue.ExecFail };
			}
		}
		public void Dispose()
		{
			// A second Dispose call does nothing.
			if (_disposed) return;
			_disposed = true;

			if (Global.EntityMonitor != null)
			{
				Global.EntityMonitor.ValidCameraAdded -= OnValidCameraAdded;
				Global.EntityMonitor.ValidCameraRemoved -= OnValidCameraRemoved;
			}
			_timer?.Dispose();
			_timer = null;

			// Clear runs after the timer is disposed, so its timer Change call is skipped.
			Clear();
		}
	}
}
