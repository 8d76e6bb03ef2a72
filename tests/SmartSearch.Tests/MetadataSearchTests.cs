/*
 * Records ONVIF metadata frames for a camera on the SDK Engine and checks both the whole custom
 * report query, answered by the role started in RoleHost, and the static MetadataSearch steps on
 * their own. ParseMetadata turns a frame into objects, IsMatch tests an object against a
 * SearchReportFilter, ReadTracks folds recorded detections by GUID into tracks, and MeetScenario
 * checks a track against a drawn rectangle, line or zone. Frames carry pixel boxes on a 1920x1080
 * frame, while boxes, path points and scenarios use fractions of the frame with the origin at top
 * left, so 240 px across is 0.125. All times are offsets from T0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Queries;
using SmartSearch.Plugin.Common.Report;
using SmartSearch.Plugin.Server.CustomReport;
using SmartSearch.Plugin.Server.Metadata;
using Xunit;
using Rect = System.Windows.Rect;
using Point = System.Windows.Point;

namespace SmartSearch.Tests
{
    /// <summary>
    /// The Smart Search report query: the role started on the stand-in engine answers a custom
    /// query over metadata recorded for a camera; plus the filter, track, scenario and crop rules.
    /// </summary>
    public class MetadataSearchTests
    {
        /// <summary>
        /// Fixed start time; every recorded frame and each query's time range are placed relative
        /// to it.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2026, 12, 18, 10, 0, 0, DateTimeKind.Utc);

        // ONVIF metadata frames as a camera streams them: pixel boxes on a 1920x1080 frame with the
        // pixel-to-normalized scale 2/1920 and -2/1080.
        private static string Frame(DateTime time, params string[] objects) =>
            "<tt:MetadataStream xmlns:tt=\"http://www.onvif.org/ver10/schema\" xmlns:fc=\"http://www.onvif.org/ver20/analytics/humanface\" xmlns:bd=\"http://www.onvif.org/ver20/analytics/humanbody\">" +
            $"<tt:VideoAnalytics><tt:Frame UtcTime=\"{time:yyyy-MM-ddTHH:mm:ss.fff}Z\">" +
            "<tt:Transformation><tt:Translate x=\"-1\" y=\"1\"/><tt:Scale x=\"0.001041666667\" y=\"-0.001851851852\"/></tt:Transformation>" +
            string.Join("", objects) + "</tt:Frame></tt:VideoAnalytics></tt:MetadataStream>";

        /// <summary>
        /// ObjectId is the low 16 bits of the string's hash code, stable within one run; GUID is
        /// the text detections are folded by. The box is 240x540 px, 0.125 by 0.5 of the frame, and
        /// Age Min 30 appears as Adult in the Attribute column.
        /// </summary>
        private static string Person(string guid, int left, int top, string topColor = "Red") =>
            $"<tt:Object ObjectId=\"{guid.GetHashCode() & 0xffff}\" GUID=\"{guid}\"><tt:Appearance>" +
            $"<tt:Shape><tt:BoundingBox left=\"{left}\" top=\"{top}\" right=\"{left + 240}\" bottom=\"{top + 540}\"/></tt:Shape>" +
            "<tt:Class><tt:Type Likelihood=\"0.9\">Human</tt:Type></tt:Class>" +
            $"<tt:HumanFace><fc:Gender>Male</fc:Gender><fc:Age><tt:Min>30</tt:Min></fc:Age></tt:HumanFace>" +
            $"<tt:HumanBody><bd:Clothing><bd:Tops><tt:Color><tt:ColorCluster><tt:Color X=\"0\" Y=\"0\" Z=\"0\" ColorName=\"{topColor}\"/></tt:ColorCluster></tt:Color></bd:Tops>" +
            "<bd:Bottoms><tt:Color><tt:ColorCluster><tt:Color X=\"0\" Y=\"0\" Z=\"0\" ColorName=\"Black\"/></tt:ColorCluster></tt:Color></bd:Bottoms></bd:Clothing></tt:HumanBody>" +
            "</tt:Appearance></tt:Object>";

        /// <summary>
        /// A 480x270 px box, 0.25 by 0.25 of the frame, with plate AB1234, country DE, a blue
        /// Toyota car, direction Approach and speed 45km/h.
        /// </summary>
        private static string Vehicle(string guid, int left, int top) =>
            $"<tt:Object ObjectId=\"{guid.GetHashCode() & 0xffff}\" GUID=\"{guid}\"><tt:Appearance>" +
            $"<tt:Shape><tt:BoundingBox left=\"{left}\" top=\"{top}\" right=\"{left + 480}\" bottom=\"{top + 270}\"/></tt:Shape>" +
            "<tt:Class><tt:Type Likelihood=\"0.8\">Vehicle</tt:Type></tt:Class>" +
            $"<tt:LicensePlateInfo><tt:PlateNumber>AB1234</tt:PlateNumber><tt:CountryCode>DE</tt:CountryCode></tt:LicensePlateInfo>" +
            "<tt:VehicleInfo><tt:Type>Car</tt:Type><tt:Brand>Toyota</tt:Brand><tt:Color><tt:ColorCluster><tt:Color X=\"0\" Y=\"0\" Z=\"0\" ColorName=\"Blue\"/></tt:ColorCluster></tt:Color></tt:VehicleInfo>" +
            $"<tt:Data><tt:SimpleItem Name=\"VehicleDirection\" Value=\"Approach\"/><tt:SimpleItem Name=\"VehicleSpeed\" Value=\"45km/h\"/></tt:Data>" +
            "</tt:Appearance></tt:Object>";

        /// <summary>
        /// Builds an engine with a single camera entity and records each frame at T0 plus its
        /// second; callers put the same time into the frame's UtcTime.
        /// </summary>
        private static Engine Recorded(Guid camera, params (int second, string xml)[] frames)
        {
            var engine = new Engine();
            engine.AddEntity(new Genetec.Sdk.Entities.Camera { Guid = camera });
            foreach (var (second, xml) in frames) engine.RecordMetadata(camera, T0.AddSeconds(second), xml);
            return engine;
        }

        /// <summary>
        /// Single fails unless the frame yields exactly one object.
        /// </summary>
        private static ObjectData Parse(string frame) => new MetadataParser().ParseMetadata(frame).Single();

        /// <summary>
        /// Rounds to six decimals so the scale's rounding does not break Rect equality: 240 px
        /// times 0.001041666667 is 0.25000000008 in ONVIF units, 0.12500000004 of the frame,
        /// compared as 0.125.
        /// </summary>
        private static Rect Round(Rect r) => new Rect(Math.Round(r.X, 6), Math.Round(r.Y, 6), Math.Round(r.Width, 6), Math.Round(r.Height, 6));

        private static SearchReportFilter Filter(string json) => SearchReportFilter.Deserialize(json);

        // --- the query, as the report page sends it to the started role ---

        private sealed class Query
        {
            /// <summary>
            /// Rows from every result message of the query, flattened in order.
            /// </summary>
            public List<DataRow> Rows;
            /// <summary>
            /// The completion the report manager signals when the query ends.
            /// </summary>
            public QueryCompletion Completion;
        }

        /// <summary>
        /// Camera 0 gets frames at seconds 0, 1 and 2, each holding people persons named person0,
        /// person1 and so on, all at x = 240 * i and top 270. From second 1 a vehicle named car
        /// joins at x = 960 - 240 * i, that is 720 px then 480 px, top 540. The same gray 1920x1080
        /// JPEG is recorded as the thumbnail for each second.
        /// </summary>
        private static RoleHost RecordedHost(int people = 1)
        {
            var host = new RoleHost();
            var camera = host.Cameras[0].Guid;
            var jpeg = Jpeg(1920, 1080);
            for (var i = 0; i < 3; i++)
            {
                var objects = Enumerable.Range(0, people).Select(p => Person("person" + p, 240 * i, 270)).ToList();
                if (i > 0) objects.Add(Vehicle("car", 960 - 240 * i, 540));
                host.Engine.RecordMetadata(camera, T0.AddSeconds(i), Frame(T0.AddSeconds(i), objects.ToArray()));
                host.Engine.RecordThumbnail(camera, T0.AddSeconds(i), jpeg);
            }
            return host;
        }

        private static CustomQuery NewQuery(RoleHost host, string filter, int maximum = 100)
        {
            // The query names the plugin's search report and both cameras, only the first of which
            // has metadata, over two minutes centred on T0, with the filter JSON and the result
            // limit.
            var query = (CustomQuery)host.Engine.ReportManager.CreateReportQuery(ReportType.Custom);
            query.CustomReportId = SmartSearch.Plugin.Global.SearchReportId;
            query.QueryEntities.Add(host.Cameras[0].Guid);
            query.QueryEntities.Add(host.Cameras[1].Guid);
            query.TimeRange = new DateTimeRange(T0.AddMinutes(-1), T0.AddMinutes(1));
            query.FilterData = filter;
            query.MaximumResultCount = maximum;
            return query;
        }

        private static Query Run(RoleHost host, CustomQuery query)
        {
            // SendQuery gives the message id that results and completion are keyed by; the query
            // must finish within 20 seconds, and each result carries a DataSet whose first table
            // holds the rows.
            var messageId = host.Engine.ReportManager.SendQuery(query, Guid.NewGuid());
            var completed = host.Engine.ReportManager.WhenCompleted(messageId);
            Assert.True(completed.Wait(TimeSpan.FromSeconds(20)));
            return new Query
            {
                Rows = host.Engine.ReportManager.GetResults(messageId).SelectMany(r => ((DataSet)r.Results).Tables[0].Rows.Cast<DataRow>()).ToList(),
                Completion = completed.Result
            };
        }

        [Fact]
        public void TopColourFindsThePersonOnly()
        {
            using var host = RecordedHost();
            // ObjectType 2 selects people, as TypeMustEqualTheFilterType shows, so the car is left
            // out.
            var result = Run(host, NewQuery(host, "{\"ObjectType\":2,\"TopColor\":[\"Red\"]}"));

            // Three detections of person0 give one row, from camera 0 only, spanning seconds 0 to
            // 2 and triggered at the first.
            var row = Assert.Single(result.Rows);
            Assert.Equal(host.Cameras[0].Guid, row["SourceId"]);
            Assert.Equal(T0, row["StartTimeStamp"]);
            Assert.Equal(T0.AddSeconds(2), row["EndTimeStamp"]);
            Assert.Equal(T0, row["EventTimestamp"]);
            // The attribute lines are joined with Environment.NewLine in this order; Age Min 30
            // reads as Adult.
            Assert.Equal("Clothing upper color: Red" + Environment.NewLine + "Clothing lower color: Black" + Environment.NewLine + "Gender: Male" + Environment.NewLine + "Age: Adult", row["Attribute"]);
            // Without Snapshot the row carries no thumbnail.
            Assert.Equal(DBNull.Value, row["Thumbnail"]);
            Assert.True(result.Completion.Successful);
            Assert.Equal(ReportError.NoError, result.Completion.Error);
        }

        [Fact]
        public void PlateFindsTheVehicleWithItsSnapshot()
        {
            using var host = RecordedHost();
            // AB12 is part of the plate AB1234; Snapshot asks for the images with the row.
            var result = Run(host, NewQuery(host, "{\"ObjectType\":1,\"Plate\":\"AB12\",\"Snapshot\":true}"));

            var row = Assert.Single(result.Rows);
            // The car is first seen at second 1.
            Assert.Equal(T0.AddSeconds(1), row["StartTimeStamp"]);
            Assert.Contains("License Plate: AB1234", (string)row["Attribute"]);
            // No embedded object image: the thumbnail is the car's box (480x270 px at x 720) cut
            // out of the recorded 1920-wide frame.
            using var background = new Bitmap(new MemoryStream((byte[])row["Background"]));
            // Background is the whole recorded frame.
            Assert.Equal(1920, background.Width);
            using var thumbnail = new Bitmap(new MemoryStream((byte[])row["Thumbnail"]));
            Assert.Equal(480, thumbnail.Width);
            Assert.Equal(270, thumbnail.Height);
            Assert.True(result.Completion.Successful);
        }

        [Fact]
        public void PastTheResultLimitTheQueryEndsTooLarge()
        {
            // Three people give three person tracks against a limit of 2: two rows are kept and
            // the completion reports QueryResultTooLarge.
            using var host = RecordedHost(people: 3);
            var result = Run(host, NewQuery(host, "{\"ObjectType\":2}", maximum: 2));
            Assert.Equal(2, result.Rows.Count);
            Assert.Equal(ReportError.QueryResultTooLarge, result.Completion.Error);
        }

        [Fact]
        public void CancelledQuerySendsNothingMore()
        {
            using var host = RecordedHost(people: 200);
            var query = NewQuery(host, "{\"ObjectType\":2,\"Snapshot\":true}", maximum: 1000);
            // Each hit with a snapshot waits for a thumbnail query on the thread pool, so SendQuery
            // returns while the search is still running.
            var messageId = host.Engine.ReportManager.SendQuery(query, Guid.NewGuid());
            // Cancelled right after sending, while hits are still being produced.
            host.Engine.ReportManager.CancelQuery(query.QueryId, messageId);
            // Counts result messages, not rows, at the moment of cancelling.
            var sent = host.Engine.ReportManager.GetResults(messageId).Count;
            // Gives any work still running a second to send more; nothing more may arrive.
            Thread.Sleep(1000);
            Assert.Equal(sent, host.Engine.ReportManager.GetResults(messageId).Count);
            Assert.True(sent < 200);
            // A cancelled query is never signalled complete.
            Assert.False(host.Engine.ReportManager.WhenCompleted(messageId).IsCompleted);
        }

        // --- filter rules ---

        [Fact]
        public void TypeMustEqualTheFilterType()
        {
            var person = Parse(Frame(T0, Person("p", 0, 0)));
            var vehicle = Parse(Frame(T0, Vehicle("v", 0, 0)));
            Assert.True(MetadataSearch.IsMatch(person, Filter("{\"ObjectType\":2}")));
            Assert.False(MetadataSearch.IsMatch(vehicle, Filter("{\"ObjectType\":2}")));
            Assert.True(MetadataSearch.IsMatch(vehicle, Filter("{\"ObjectType\":1}")));
            // ObjType_None matches nothing, not even a person.
            Assert.False(MetadataSearch.IsMatch(person, new SearchReportFilter { ObjectType = ObjType.ObjType_None }));
        }

        [Fact]
        public void PersonListsMatchAnyValueAndEmptyOrNullIsNoConstraint()
        {
            var person = Parse(Frame(T0, Person("p", 0, 0, "Red")));
            // A list matches when the object's value is any one of its entries.
            Assert.True(MetadataSearch.IsMatch(person, Filter("{\"ObjectType\":2,\"TopColor\":[\"Blue\",\"Red\"]}")));
            Assert.False(MetadataSearch.IsMatch(person, Filter("{\"ObjectType\":2,\"TopColor\":[\"Blue\"]}")));
            // The empty TopColor list sets no constraint while the other lists still have to
            // match.
            Assert.True(MetadataSearch.IsMatch(person, Filter("{\"ObjectType\":2,\"TopColor\":[],\"Gender\":[\"Male\"],\"Age\":[\"Adult\"],\"LowerColor\":[\"Black\"]}")));
            Assert.False(MetadataSearch.IsMatch(person, Filter("{\"ObjectType\":2,\"Gender\":[\"Female\"]}")));
            // A constraint on a value the camera never sent (no hat reported) does not match.
            Assert.False(MetadataSearch.IsMatch(person, Filter("{\"ObjectType\":2,\"Hat\":[\"Present\"]}")));
            // Lists missing from the JSON may come back null.
            Assert.True(MetadataSearch.IsMatch(person, new SearchReportFilter { TopColor = null, Gender = null, Hat = null }));
        }

        [Fact]
        public void MergedDetectionsMatchOnEveryValueSeen()
        {
            var first = Parse(Frame(T0, Person("p", 0, 0, "Red")));
            first.init();
            // Adding the second detection of the same GUID to the first keeps both top colours, so
            // a filter for either colour matches.
            var merged = first + Parse(Frame(T0.AddSeconds(1), Person("p", 0, 0, "Blue")));
            Assert.True(MetadataSearch.IsMatch(merged, Filter("{\"ObjectType\":2,\"TopColor\":[\"Blue\"]}")));
            Assert.True(MetadataSearch.IsMatch(merged, Filter("{\"ObjectType\":2,\"TopColor\":[\"Red\"]}")));
        }

        [Fact]
        public void VehiclePlateSpeedAndListRules()
        {
            var vehicle = Parse(Frame(T0, Vehicle("v", 0, 0)));
            // b13 matches AB1234 although it occurs there neither in that case nor as one run of
            // characters.
            Assert.True(MetadataSearch.IsMatch(vehicle, Filter("{\"ObjectType\":1,\"Plate\":\"b13\"}")));
            Assert.False(MetadataSearch.IsMatch(vehicle, Filter("{\"ObjectType\":1,\"Plate\":\"XY\"}")));
            // An empty plate and a null Adr list set no constraint.
            Assert.True(MetadataSearch.IsMatch(vehicle, Filter("{\"ObjectType\":1,\"Plate\":\"\",\"Adr\":null}")));
            Assert.True(MetadataSearch.IsMatch(vehicle, Filter("{\"ObjectType\":1,\"Speed\":[1,40]}")));
            Assert.False(MetadataSearch.IsMatch(vehicle, Filter("{\"ObjectType\":1,\"Speed\":[2,40]}")));
            Assert.True(MetadataSearch.IsMatch(vehicle, Filter("{\"ObjectType\":1,\"Speed\":[40]}")));
            // Lists naming the vehicle's own values all match together.
            Assert.True(MetadataSearch.IsMatch(vehicle, Filter("{\"ObjectType\":1,\"Country\":[\"DE\"],\"Brand\":[\"Toyota\"],\"VehicleColor\":[\"Blue\"],\"VehicleType\":[\"Car\"],\"Direction\":[\"Approach\"]}")));
            Assert.False(MetadataSearch.IsMatch(vehicle, Filter("{\"ObjectType\":1,\"Direction\":[\"Away\"]}")));
            // Region is the camera's DetectionRegion value; none was sent here.
            Assert.False(MetadataSearch.IsMatch(vehicle, Filter("{\"ObjectType\":1,\"Region\":[\"1\"]}")));
        }

        [Fact]
        public void BoxesKeepTheScaleAndMissingEdgesStillGiveABox()
        {
            // Each appearance repeats the scale without x, so the frame's x factor stands.
            var frame = Frame(T0, Person("p1", 0, 0), Person("p2", 480, 0)).Replace("<tt:Appearance>", "<tt:Appearance><tt:Transformation><tt:Scale y=\"-0.001851851852\"/></tt:Transformation>");
            // 240 px times the frame's x factor gives a width of 0.125 for both people.
            Assert.All(new MetadataParser().ParseMetadata(frame), p => Assert.Equal(0.125, Math.Round(ObjectData.GetBoundingBox(p).Width, 6)));

            // The box loses its right edge; its height still comes out as 540 px, 0.5 of the
            // frame.
            var open = Parse(Frame(T0, Person("p", 0, 270).Replace(" right=\"240\"", "")));
            Assert.Equal(0.5, Math.Round(ObjectData.GetBoundingBox(open).Height, 6));
        }

        // --- folding detections into tracks ---

        [Fact]
        public async Task DetectionsOfOneGuidFoldIntoOneTrack()
        {
            var camera = Guid.NewGuid();
            // Person p appears in all three frames, vehicle v only at second 2, giving two tracks
            // with the person first.
            var engine = Recorded(camera,
                (1, Frame(T0.AddSeconds(1), Person("p", 0, 0))),
                (2, Frame(T0.AddSeconds(2), Person("p", 240, 0), Vehicle("v", 960, 540))),
                (3, Frame(T0.AddSeconds(3), Person("p", 480, 0))));
            var tracks = await MetadataSearch.ReadTracks(engine, camera, new DateTimeRange(T0, T0.AddMinutes(1)), CancellationToken.None);

            Assert.Equal(2, tracks.Count);
            var person = tracks[0].Metadata;
            Assert.Equal(camera, person.sourceId);
            Assert.Equal(T0.AddSeconds(1), person.beginTime);
            Assert.Equal(T0.AddSeconds(3), person.endTime);
            // The trigger here is the first detection, and box is that detection's box.
            Assert.Equal(T0.AddSeconds(1), person.triggerTime);
            Assert.Equal(new Rect(0, 0, 0.125, 0.5), Round(person.box));
            // Path points are box centres: (0 + 120) / 1920 = 0.0625, (240 + 120) / 1920 = 0.1875,
            // (480 + 120) / 1920 = 0.3125.
            Assert.Equal(new[] { 0.0625, 0.1875, 0.3125 }, person.pathPoints.Select(p => Math.Round(p.Point.X, 4)));
            Assert.Equal(ObjType.ObjType_Vehicle, tracks[1].Metadata.objData.objType);
            // 960 px and 540 px are half the frame, and 480x270 px is a quarter each way.
            Assert.Equal(new Rect(0.5, 0.5, 0.25, 0.25), Round(tracks[1].Metadata.box));
        }

        [Fact]
        public async Task TriggerTimeIsTheVideoFrameBeforeTheDeviation()
        {
            var camera = Guid.NewGuid();
            // Adds a DeviationTime item of 300 to the frame, ahead of its Transformation.
            var frame = Frame(T0, Person("p", 0, 0)).Replace("<tt:Transformation>", "<tt:SimpleItem Name=\"DeviationTime\" Value=\"300\"/><tt:Transformation>");
            var tracks = await MetadataSearch.ReadTracks(Recorded(camera, (0, frame)), camera, new DateTimeRange(T0, T0.AddMinutes(1)), CancellationToken.None);
            // beginTime keeps the frame's time while triggerTime moves back by 300 ms.
            Assert.Equal(T0, tracks[0].Metadata.beginTime);
            Assert.Equal(T0.AddMilliseconds(-300), tracks[0].Metadata.triggerTime);
        }

        // --- drawn scenarios ---

        private static async Task<MetadataSearch.Track> Walk(params (int x, int y)[] steps)
        {
            var camera = Guid.NewGuid();
            // One person p per step, at second i, with the step's pixel position as the box's left
            // and top.
            var engine = Recorded(camera, steps.Select((s, i) => (i, Frame(T0.AddSeconds(i), Person("p", s.x, s.y)))).ToArray());
            return (await MetadataSearch.ReadTracks(engine, camera, new DateTimeRange(T0, T0.AddMinutes(1)), CancellationToken.None)).Single();
        }

        [Fact]
        public async Task NormalRectMatchesABoxThatIntersectsIt()
        {
            // The person (240x540 px) walks right along the top: boxes from x = 0, 0.25 and 0.5.
            var region = new ScenarioInfo { ScenarioType = ScenarioType.Normal, Rect = new List<Rect> { new Rect(0.4, 0, 0.2, 0.2) } };
            // The rectangle spans x 0.4 to 0.6; the boxes span 0 to 0.125, 0.25 to 0.375 and 0.5
            // to 0.625, so only the third overlaps, and trigger time and box move to that
            // detection.
            var track = await Walk((0, 0), (480, 0), (960, 0));
            Assert.True(MetadataSearch.MeetScenario(track, region));
            Assert.Equal(T0.AddSeconds(2), track.Metadata.triggerTime);
            Assert.Equal(new Rect(0.5, 0, 0.125, 0.5), Round(track.Metadata.box));
            Assert.True(track.Metadata.setTriggerTime);

            var elsewhere = new ScenarioInfo { ScenarioType = ScenarioType.Normal, Rect = new List<Rect> { new Rect(0.8, 0.8, 0.1, 0.1) } };
            // The boxes reach only x 0.375 and y 0.5, never the square starting at 0.8.
            Assert.False(MetadataSearch.MeetScenario(await Walk((0, 0), (480, 0)), elsewhere));
        }

        [Fact]
        public async Task LineCrossingFollowsTheDirection()
        {
            // A vertical line at x = 0.4 drawn top to bottom: "A" is on its right (x > 0.4), "B" on its left.
            var line = new List<Point> { new Point(0.4, 0), new Point(0.4, 1) };
            var aToB = new ScenarioInfo { ScenarioType = ScenarioType.LineCrossing, Lines = line, AToB = true };
            var bToA = new ScenarioInfo { ScenarioType = ScenarioType.LineCrossing, Lines = line, BtoA = true };
            // Centres go from 0.5625 to 0.1875, from right of the line to left, which is A to B;
            // the reverse walk below is B to A and fails aToB.
            Assert.True(MetadataSearch.MeetScenario(await Walk((960, 0), (240, 0)), aToB));
            Assert.False(MetadataSearch.MeetScenario(await Walk((240, 0), (960, 0)), aToB));
            var track = await Walk((0, 0), (240, 0), (960, 0));
            Assert.True(MetadataSearch.MeetScenario(track, bToA));
            // Centres 0.0625, 0.1875 and 0.5625: the walk crosses between seconds 1 and 2, and the
            // detection at second 2 gives the trigger time.
            Assert.Equal(T0.AddSeconds(2), track.Metadata.triggerTime);
        }

        [Fact]
        public async Task RegionEntryExitAndLoitering()
        {
            // A zone covering x from 0.3 to 1 over the full height.
            var zone = new List<Point> { new Point(0.3, 0), new Point(1, 0), new Point(1, 1), new Point(0.3, 1) };
            var entrance = new ScenarioInfo { ScenarioType = ScenarioType.RegionEntry, Lines = zone, Entrance = true };
            var exiting = new ScenarioInfo { ScenarioType = ScenarioType.RegionEntry, Lines = zone, Exiting = true };
            // Centre 0.0625 is outside and 0.5625 inside, so this walk enters and does not exit;
            // the reversed walk exits.
            Assert.True(MetadataSearch.MeetScenario(await Walk((0, 0), (960, 0)), entrance));
            Assert.False(MetadataSearch.MeetScenario(await Walk((0, 0), (960, 0)), exiting));
            Assert.True(MetadataSearch.MeetScenario(await Walk((960, 0), (0, 0)), exiting));

            var loiter = new ScenarioInfo { ScenarioType = ScenarioType.RegionLoitering, Lines = zone, MinLoiteringTime = 2 };
            // Inside from second 1 on; with MinLoiteringTime 2 the trigger comes at second 3, two
            // seconds after entering.
            var track = await Walk((0, 0), (960, 0), (980, 0), (1000, 0));
            Assert.True(MetadataSearch.MeetScenario(track, loiter));
            Assert.Equal(T0.AddSeconds(3), track.Metadata.triggerTime);
            // Inside at seconds 1 and 3 but outside at 2, so no stay lasts two seconds.
            Assert.False(MetadataSearch.MeetScenario(await Walk((0, 0), (960, 0), (0, 0), (960, 0)), loiter));
        }

        // --- cropping ---

        private static byte[] Jpeg(int width, int height)
        {
            // A plain gray JPEG of the given size; RecordedHost records it as every thumbnail, so
            // crops are cut out of this 1920x1080 frame.
            using var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap)) g.Clear(System.Drawing.Color.Gray);
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Jpeg);
            return stream.ToArray();
        }
    }
}
