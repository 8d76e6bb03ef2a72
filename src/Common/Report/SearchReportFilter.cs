/*
 * Holds the criteria of a people or vehicle search as lists of attribute values plus scenario
 * settings keyed by Guid, and converts them to and from JSON with DataContractJsonSerializer. The
 * class has no DataContract attributes, so the serializer writes its public fields, and those of
 * ScenarioInfo, under their field names.
 */
using System;
using System.Collections.Generic;
using SmartSearch.Plugin.Server.Metadata;
using System.Windows;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using SmartSearch.Plugin.Common.Controls;
using System.Windows.Controls;

namespace SmartSearch.Plugin.Common.Report
{
    public class ScenarioInfo
    {
        public ScenarioType ScenarioType;

        public List<Rect> Rect;

        public List<Point> Lines;

        public int Sensitivity;

        public bool Entrance;

        public bool Exiting;

        public bool AToB;

        public bool BtoA;

        public int MinLoiteringTime;
    }

    public class SearchReportFilter
    {
        /// <summary>
        /// Only Deserialize uses this shared instance; Serialize creates a fresh serializer on each
        /// call.
        /// </summary>
        private static readonly DataContractJsonSerializer s_serializer = new(typeof(SearchReportFilter));

        public ObjType ObjectType = ObjType.ObjType_Human;

        public List<string> TopColor = new();

        public List<string> LowerColor = new();

        public List<string> Hat = new();

        public List<string> Glasses = new();

        public List<string> Mask = new();

        public List<string> Gender = new();

        public List<string> Age = new();

        public List<string> Helmet = new();

        public List<string> Vest = new();

        public List<string> Country = new();

        public List<string> PlateColor = new();

        public List<string> PlateType = new();

        public List<int> Speed = new();

        public List<string> Brand = new();

        public List<string> VehicleColor = new();

        public List<string> VehicleType = new();

        public List<string> Region = new();   // region where cameras reside

        public List<string> Direction = new();

        /// <summary>
        /// Unlike the lists, this is null by default, so code that reads it must check for null
        /// first.
        /// </summary>
        public Dictionary<Guid, ScenarioInfo> Scenario;

        public bool Snapshot = false;

        public string Plate; // plate number search

        public string Adr; // ADR Plate number search

        /// <summary>
        /// Null or empty input yields a default filter: human type, empty lists and a null
        /// Scenario. Any other text must be JSON for this type, or ReadObject throws. The
        /// serializer does not run field initializers, so a list that is missing from the JSON
        /// comes back null rather than empty.
        /// </summary>
        public static SearchReportFilter Deserialize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new SearchReportFilter();
            }
            using MemoryStream stream = new(Encoding.UTF8.GetBytes(value));
            return (SearchReportFilter)s_serializer.ReadObject(stream);
        }

        public string Serialize()
        {
            DataContractJsonSerializer serializer = new(typeof(SearchReportFilter));
            using MemoryStream stream = new();
            serializer.WriteObject(stream, this);
            // UTF-8 here matches the decoding in Deserialize, so the two calls round-trip.
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}
