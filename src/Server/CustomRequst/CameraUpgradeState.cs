/*
 * Mutable record of one camera's upgrade progress, keyed by a fixed Guid; its text fields start
 * empty rather than null.
 */
using System;

namespace SmartSearch.Plugin.Server.CustomRequst
{
	internal class CameraUpgradeState
	{
		public Guid Guid { get; }
		public string UpgradeUrl { get; set; }
		public bool IsUpgrade { get; set; }
		public string OnlineCheckStatus { get; set; } = "";
		public string NewVersion { get; set; } = "";
		public string Progress { get; set; } = "";

		public CameraUpgradeState(Guid guid) { Guid = guid; }
	}
}
