/*
 * The example host. It does the platform's part for the server role on the SDK stand-in: it builds
 * the engine with the role entity and two of the maker's cameras (camera stand-ins on this machine,
 * see App.config), hands the role its database information, loads and starts SearchPlugin, then
 * reads lines from standard input and prints each answer:
 *   <cmd> [json]    a client request to the role, sent through the RequestManager as a client does
 *   search <filter json>
 *                   a Smart Search report query, as the report page sends it, over the metadata
 *                   frames of search-frames.xml (recorded for the first camera at start, with a
 *                   blank 1920x1080 video frame at each frame's time); prints each result row and
 *                   the completion
 *   action <guid> [payload json]   the platform raises a custom action (an event of Camera 1 fired
 *                   an event-to-action rule); prints what the camera stand-ins then received
 *   remove <camera guid>   the platform removes the camera; prints the role's configuration text
 *   overlays <n>    what the ROI overlays of camera n (1, 2) hold
 *   quit            disposes the plugin
 */
using System;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Xml;
using Genetec.Sdk;
using Genetec.Sdk.Actions.CustomAction;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Events;
using Genetec.Sdk.Media.Overlay;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Plugin.Objects;
using Genetec.Sdk.Queries;
using SmartSearch.Plugin;
using SmartSearch.Plugin.Common.Request;
using SmartSearch.Plugin.Server;
using Stubs.Camera;

namespace ServerHost
{
    internal static class Program
    {
        private static Engine s_engine;
        private static Role s_role;
        private static Camera[] s_cameras;
        private static DateTimeRange s_recorded;
        private static CameraStub[] s_stands;

        private static void Main()
        {
            var settings = ConfigurationManager.AppSettings;
            s_engine = new Engine();
            s_role = new Role { Name = Global.SearchPluginName, SubType = Global.SearchPluginId };
            var archiver = new Role { Name = "Archiver" };
            s_engine.AddEntity(s_role);
            s_engine.AddEntity(archiver);
            s_engine.AddEntity(new SystemConfiguration { Name = "System" });

            var ports = settings["CameraPorts"].Split(';').Select(int.Parse).ToArray();
            var stands = ports.Select(port => new CameraStub(port)
            {
                Username = settings["CameraUsername"],
                Password = settings["CameraPassword"],
                Model = "TX-2000",
                MsType = "CCTV",
                FirmwareVersion = "1.0.0",
                OnlineVersion = "1.1.0",
            }).ToArray();
            s_stands = stands;
            s_cameras = new Camera[ports.Length];
            for (int i = 0; i < ports.Length; i++)
            {
                stands[i].Start();
                var unit = new VideoUnit
                {
                    Name = "Unit " + (i + 1),
                    Manufacturer = Global.ManufacturerName,
                    Model = "TX-2000",
                    FirmwareVersion = "1.0.0",
                    MacAddress = PhysicalAddress.Parse("00-11-22-33-44-0" + (i + 1)),
                    IPAddress = IPAddress.Parse(settings["CameraAddress"]),
                    CommandPort = ports[i],
                    ArchiverRole = archiver,
                };
                var camera = new Camera { Guid = new Guid("c0000000-0000-0000-0000-00000000000" + (i + 1)), Name = "Camera " + (i + 1), Unit = unit.Guid };
                unit.Cameras.Add(camera.Guid);
                s_engine.AddEntity(unit);
                s_engine.AddEntity(camera);
                s_cameras[i] = camera;
                Console.WriteLine($"camera {camera.Name} {camera.Guid} at {stands[i].Address}");
            }
            // The first camera holds two intrusion regions and a crossing line.
            foreach (var setting in settings.AllKeys.Where(k => k.StartsWith("Camera1.")))
            {
                stands[0].Settings[setting.Substring("Camera1.".Length)] = settings[setting];
            }

            var plugin = new SearchPlugin();
            Plugin.Load(plugin, s_engine, s_role.Guid, new DatabaseConfiguration(settings["DatabaseConnection"]));
            plugin.DatabaseManager.OnDatabaseStateChanged(new DatabaseNotification(DatabaseState.Connected));
            RecordSearchFrames();
            Console.WriteLine("ready");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line == "quit") break;
                if (line.StartsWith("overlays "))
                {
                    Overlays(s_cameras[int.Parse(line.Substring(9)) - 1]);
                    continue;
                }
                int space = line.IndexOf(' ');
                string cmd = space < 0 ? line : line.Substring(0, space);
                string arg = space < 0 ? null : line.Substring(space + 1).Trim();
                try
                {
                    if (cmd == "search") Search(arg);
                    else if (cmd == "action") RaiseAction(arg);
                    else if (cmd == "remove") Remove(arg);
                    else Send(cmd, arg);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.GetBaseException().Message);
                }
            }
            plugin.Dispose();
            foreach (var stand in stands) stand.Stop();
        }

        private static void Overlays(Camera camera)
        {
            Console.WriteLine($"{camera.Name} streams: {string.Join(", ", camera.MetadataStreams.Select(s => s.Name))}");
            foreach (var overlay in OverlayFactory.Of(camera.Guid).OrderBy(o => o.Name))
                foreach (var layer in overlay.Layers)
                    Console.WriteLine($"  {overlay.Name} {overlay.DrawingSurfaceWidth}x{overlay.DrawingSurfaceHeight} layer '{layer.Name}' shown:{layer.IsDisplayedByDefault} updates:{layer.UpdateCount} "
                        + $"lines:[{string.Join(" ", layer.Lines.Select(l => $"({l.From.X:F0},{l.From.Y:F0})-({l.To.X:F0},{l.To.Y:F0})"))}] "
                        + $"images:[{string.Join(" ", layer.Images)}] texts:[{string.Join(" ", layer.Texts.Select(t => $"{t.Text}@({t.X:F0},{t.Y:F0})"))}]");
        }

        private static void Send(string cmd, string json)
        {
            byte[] data = json == null ? null : Encoding.UTF8.GetBytes(json);
            var resp = s_engine.RequestManager.SendRequestAsync<ReqBytes, RespBytes>(s_role.Guid, new ReqBytes(cmd, data)).Result;
            Console.WriteLine(resp?.Value == null ? "(no value)" : Encoding.UTF8.GetString(resp.Value));
        }

        /// <summary>
        /// Records each frame of search-frames.xml for the first camera at its UtcTime, and a blank
        /// 1920x1080 JPEG as the camera's video at each frame's time.
        /// </summary>
        private static void RecordSearchFrames()
        {
            var camera = s_cameras[0].Guid;
            var document = new XmlDocument();
            document.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "search-frames.xml"));
            var times = document.DocumentElement.ChildNodes.OfType<XmlElement>().Select(frame =>
            {
                var time = DateTime.Parse(frame.GetElementsByTagName("Frame", "http://www.onvif.org/ver10/schema")[0].Attributes["UtcTime"].Value, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                s_engine.RecordMetadata(camera, time, frame.OuterXml);
                return time;
            }).ToList();
            using (var bitmap = new Bitmap(1920, 1080))
            using (var jpeg = new MemoryStream())
            {
                bitmap.Save(jpeg, ImageFormat.Jpeg);
                foreach (var time in times)
                    s_engine.RecordThumbnail(camera, time, jpeg.ToArray());
            }
            s_recorded = new DateTimeRange(times.Min().AddMinutes(-1), times.Max().AddMinutes(1));
        }

        /// <summary>
        /// Sends the query for both cameras over the recorded minutes and waits for its completion.
        /// </summary>
        private static void Search(string filter)
        {
            var query = (CustomQuery)s_engine.ReportManager.CreateReportQuery(ReportType.Custom);
            query.CustomReportId = Global.SearchReportId;
            query.QueryEntities.AddRange(s_cameras.Select(c => c.Guid));
            query.TimeRange = s_recorded;
            query.FilterData = filter;
            query.MaximumResultCount = 100;
            int messageId = s_engine.ReportManager.SendQuery(query, Guid.NewGuid());
            var completion = s_engine.ReportManager.WhenCompleted(messageId).Result;
            foreach (var results in s_engine.ReportManager.GetResults(messageId))
            {
                foreach (DataRow row in ((DataSet)results.Results).Tables[0].Rows)
                {
                    var thumbnail = row["Thumbnail"] as byte[];
                    Console.WriteLine($"row SourceId={row["SourceId"]} Start={row["StartTimeStamp"]:HH:mm:ss.fff} End={row["EndTimeStamp"]:HH:mm:ss.fff} " +
                        $"Event={row["EventTimestamp"]:HH:mm:ss.fff} Thumbnail={(thumbnail == null ? "none" : thumbnail.Length + " bytes")} " +
                        $"Attribute={((string)row["Attribute"]).Replace(Environment.NewLine, "; ")}");
                }
            }
            Console.WriteLine($"completed successful={completion.Successful} error={completion.Error}");
        }

        /// <summary>
        /// The role runs the action without waiting for it, so the camera stand-ins are read after
        /// a second.
        /// </summary>
        private static void RaiseAction(string arg)
        {
            int space = arg.IndexOf(' ');
            var before = s_stands.Select(s => s.Requests.Count).ToArray();
            s_engine.RaiseAction(new CustomAction
            {
                ActionName = "Custom action",
                CustomActionType = Guid.Parse(space < 0 ? arg : arg.Substring(0, space)),
                Payload = space < 0 ? null : arg.Substring(space + 1).Trim(),
                Recipient = s_role.Guid,
                SourceEvent = new Event { Type = EventType.CustomEventOccurred, SourceEntity = s_cameras[0].Guid, EventName = "Custom event" },
            });
            System.Threading.Thread.Sleep(1000);
            for (int i = 0; i < s_stands.Length; i++)
            {
                foreach (var r in s_stands[i].Requests.Skip(before[i]))
                    Console.WriteLine($"{s_cameras[i].Name} received {r.Method} {r.Action} {r.Body}");
            }
        }

        private static void Remove(string arg)
        {
            s_engine.RemoveEntity(Guid.Parse(arg));
            Console.WriteLine(s_role.SpecificConfiguration);
        }
    }
}
