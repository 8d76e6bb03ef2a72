/*
 * Builds a platform engine holding the role, an archiver role, the system configuration and two
 * video units. Each unit has one camera whose command port points at a camera stub listening on
 * loopback. The plugin is loaded against that engine for the role and then told its database is
 * connected, so tests talk to a started role. Request, its typed overload and Text send commands
 * as clients do, through the request manager, and block on the reply. Dispose stops the plugin and
 * both stubs.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Plugin.Objects;
using SmartSearch.Plugin;
using SmartSearch.Plugin.Common.Request;
using SmartSearch.Plugin.Server;
using Stubs.Camera;

// The role keeps process-wide state (Global.EntityMonitor), so one role runs at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SmartSearch.Tests
{
    /// <summary>
    /// Does the platform's part for the server role, as the example host does: the stand-in engine
    /// with the role and two of the maker's cameras (camera stand-ins on loopback), the plugin
    /// loaded and started, the database reported connected.
    /// </summary>
    internal sealed class RoleHost : IDisposable
    {
        /// <summary>
        /// Both stubs are built with this login, so set.cam.auth with these values authorizes them.
        /// </summary>
        public const string User = "admin";
        public const string Password = "admin1234";

        public Engine Engine { get; } = new Engine();
        public Role Role { get; }
        public SearchPlugin Plugin { get; } = new SearchPlugin();
        public CameraStub[] Stands { get; }
        public Camera[] Cameras { get; }
        public SystemConfiguration System { get; } = new SystemConfiguration { Name = "System" };

        public RoleHost()
        {
            Role = new Role { Name = Global.SearchPluginName, SubType = Global.SearchPluginId };
            var archiver = new Role { Name = "Archiver" };
            Engine.AddEntity(Role);
            Engine.AddEntity(archiver);
            Engine.AddEntity(System);
            Stands = new CameraStub[2];
            Cameras = new Camera[2];
            for (int i = 0; i < 2; i++)
            {
                // Each stub gets its own free loopback port. That port later becomes the unit's
                // CommandPort, so role requests for that camera reach it.
                Stands[i] = new CameraStub(FreePort()) { Username = User, Password = Password, Model = "TX-2000", MsType = "CCTV", FirmwareVersion = "1.0.0", OnlineVersion = "1.1.0" };
                Stands[i].Start();
                // The units carry the manufacturer name and MAC addresses ending 01 and 02. The
                // unit lists its camera and the camera points back to the unit.
                var unit = new VideoUnit
                {
                    Name = "Unit " + (i + 1),
                    Manufacturer = Global.ManufacturerName,
                    Model = "TX-2000",
                    FirmwareVersion = "1.0.0",
                    MacAddress = PhysicalAddress.Parse("00-11-22-33-44-0" + (i + 1)),
                    IPAddress = IPAddress.Loopback,
                    CommandPort = Stands[i].Port,
                    ArchiverRole = archiver,
                };
                Cameras[i] = new Camera { Name = "Camera " + (i + 1), Unit = unit.Guid };
                unit.Cameras.Add(Cameras[i].Guid);
                Engine.AddEntity(unit);
                Engine.AddEntity(Cameras[i]);
            }
            Genetec.Sdk.Plugin.Plugin.Load(Plugin, Engine, Role.Guid, new DatabaseConfiguration("Server=127.0.0.1,1;Database=SmartSearch;Connect Timeout=1;Encrypt=False"));
            // The database state is set directly to Connected rather than coming from the
            // connection string above.
            Plugin.DatabaseManager.OnDatabaseStateChanged(new DatabaseNotification(DatabaseState.Connected));
        }

        /// <summary>
        /// Sends a request to the role as a client does and returns the reply's value.
        /// </summary>
        public byte[] Request(string cmd, byte[] data = null)
        {
            // .Result blocks until the reply arrives; a null reply gives null instead of throwing.
            return Engine.RequestManager.SendRequestAsync<ReqBytes, RespBytes>(Role.Guid, new ReqBytes(cmd, data)).Result?.Value;
        }

        public T Request<T>(string cmd, byte[] data = null) where T : JsonMessage<T>, new()
        {
            return JsonMessage<T>.Deserialize(Request(cmd, data));
        }

        public string Text(string cmd, byte[] data = null)
        {
            var value = Request(cmd, data);
            // A null reply stays null instead of becoming an empty string.
            return value == null ? null : Encoding.UTF8.GetString(value);
        }

        internal static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The listener is closed at once, so the port
            // is only known to be free at that moment, and the stub binds it afterwards.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            Plugin.Dispose();
            foreach (var s in Stands) s.Stop();
        }
    }
}
