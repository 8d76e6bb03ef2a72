using System;

namespace SmartSearch.Plugin.Server.Database
{
    /// <summary>
    /// Persistence composite: one DAO per domain, owned by the service itself.
    ///
    /// Uses a single RoleDatabase shared by all DAOs.
    /// </summary>
    internal class DatabaseService : IDisposable
    {
        public RoleDatabase RoleDatabase { get; }

        // Per-domain DAOs
        public CameraAuthDao CameraAuthDao { get; }
        public AudioFileDao AudioFileDao { get; }
        public ActionDataDao ActionDataDao { get; }
        public PresetDataDao PresetDataDao { get; }
        public RoiStatusDao RoiStatusDao { get; }

        public DatabaseService()
        {
            this.RoleDatabase = new RoleDatabase();

            this.CameraAuthDao = new CameraAuthDao(this.RoleDatabase);
            this.AudioFileDao = new AudioFileDao(this.RoleDatabase);
            this.ActionDataDao = new ActionDataDao(this.RoleDatabase);
            this.PresetDataDao = new PresetDataDao(this.RoleDatabase);
            this.RoiStatusDao = new RoiStatusDao(this.RoleDatabase);
        }

        public void Dispose()
        {
            this.RoleDatabase?.Dispose();
        }
    }
}
