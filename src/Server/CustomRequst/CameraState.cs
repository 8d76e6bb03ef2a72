/*
 * Holds one camera's credentials, device type and auth status, and checks the credentials against
 * the camera over HTTP in the background. New builds a state only for a camera whose unit is a
 * VideoUnit with an accepted manufacturer, and it subscribes to online changes, which Remove
 * undoes. SetAuth, online changes and the owner's timer all go through CheckAuth. CheckAuth uses
 * _isChecking so that one RunCheckAuth runs at a time, and _recheckPending so that a non-retry
 * call arriving mid-check causes one more check afterwards. RunCheckAuth maps the reply to a
 * status and stores a changed device type.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Server.Database;

namespace SmartSearch.Plugin.Server.CustomRequst
{
	internal class CameraState
	{
		private static readonly Logger _logger =
			Logger.CreateClassLogger(typeof(CameraAuthService));
		private CameraAuthDao _dao;
		/// <summary>
		/// Set to 1 while a background check runs; changed only through Interlocked and Volatile.
		/// </summary>
		private int _isChecking;
		/// <summary>
		/// Set to 1 when a non-retry check arrives during a running check; read and cleared once
		/// that check ends.
		/// </summary>
		private int _recheckPending;

		public Guid Guid { get; private set; }
		public string Username { get; private set; }
		public string Password { get; private set; }
		public string Status { get; private set; }
		public string MsType { get; private set; }
		public Camera Cam { get; private set; }
		public VideoUnit Unit { get; private set; }

		public string NetAddr { get { return SmartSearch.Plugin.Common.Common.GetNetAddr(Unit); } }

		public void SetMsType(string msType)
		{
			MsType = msType;
		}

		public static CameraState New(IEngine engine, Camera cam, CameraAuthDao dao)
		{
			VideoUnit unit = engine.GetEntity(cam.Unit) as VideoUnit;
			if (unit == null)
			{
				return null;
			}

			if (!Global.IsManufacturerValid(unit.Manufacturer))
			{
				return null;
			}

			CameraState state = new CameraState
			{
				Guid = cam.Guid,
				Cam = cam,
				Unit = unit,
				_dao = dao,
			};
			state.Status = StatusValue.NoAuth;
			GlobalLogger.Info(_logger, "Camera:" + cam.Name + " new");
			cam.IsOnlineChanged += state.OnIsOnlineChanged;

			return state;
		}

		void OnIsOnlineChanged(object sender, EventArgs e)
		{
			CheckAuth();
		}

		public bool SetAuth(string username, string password)
		{
			bool change = true;
			// Ordinal string equality, so changing only the password counts as a change.
			if (Username == username && Password == password)
			{
				change = false;
			}
			else
			{
				Username = username;
				Password = password;
				Status = StatusValue.WaitRegister;
			}
			// Runs even when nothing changed, so resending credentials re-verifies them.
			CheckAuth();
			return change;
		}

		public void CheckAuth(bool retry = false)
		{
			// Missing credentials and offline cameras get a status at once, without any HTTP call.
			if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
			{
				Status = StatusValue.NoAuth;
				return;
			}

			if (!Cam.IsOnline)
			{
				Status = StatusValue.Offline;
				return;
			}

			if (retry && Status == StatusValue.Registered)
			{
				return;
			}

			if (Interlocked.CompareExchange(ref _isChecking, 1, 0) != 0)
			{
				// Retry calls from the timer are dropped while a check is busy; only explicit
				// calls queue a recheck.
				if (!retry)
				{
					Volatile.Write(ref _recheckPending, 1);
					if (Status != StatusValue.Registering)
					{
						Status = StatusValue.Registering;
					}
				}
				GlobalLogger.Info(_logger, "Camera:" + Cam.Name + " is checking");
				return;
			}

			if (!retry)
			{
				Status = StatusValue.Registering;
			}

			// Fire-and-forget: the caller returns at once and Status is updated later by
			// RunCheckAuth.
			_ = Task.Run(async () =>
			{
				try
				{
					await RunCheckAuth();
				}
				finally
				{
					// Cleared before the recheck so that the repeated CheckAuth can take the flag
					// again.
					Volatile.Write(ref _isChecking, 0);
				}
				if (Interlocked.Exchange(ref _recheckPending, 0) == 1)
				{
					CheckAuth();
				}
			});
		}

		private async Task RunCheckAuth()
		{
			GlobalLogger.Info(_logger, "Camera:" + Cam.Name + " check auth");
			string result = await Web.SafeWebGetJson(NetAddr, Username, Password, "get.system.information", Web.ApiTimeout, true);
			if (result == null)
			{
				Status = StatusValue.HttpFailed;
			}
			else if (result == StatusValue.AuthFailed)
			{
				Status = StatusValue.AuthFailed;
			}
			else if (result == StatusValue.Unreachable)
			{
				Status = StatusValue.Offline;
			}
			else
			{
				Status = StatusValue.Registered;
				// The device type is parsed from the system-information reply; a change is written
				// to the DAO on another task, using copies of the id and type.
				string type = SmartSearch.Plugin.Common.MsType.Parse(result);
				if (!string.Equals(type, MsType, StringComparison.Ordinal))
				{
					MsType = type;
					Guid camId = Guid;
					string devType = type;
					_ = Task.Run(() =>
					{
						_dao?.SaveDevType(camId, devType);
					});
				}
			}
			GlobalLogger.Info(_logger, "Camera:" + Cam.Name + " status:" + Status + " msType:" + MsType);
		}

		public void Remove()
		{
			GlobalLogger.Info(_logger, "Camera:" + Cam.Name + " remove");
			Cam.IsOnlineChanged -= OnIsOnlineChanged;
		}
	}
}
