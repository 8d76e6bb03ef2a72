/*
 * Column name constants for metadata reports, plus the list of detection scenario types.
 */
namespace SmartSearch.Plugin.Common.Report
{
    public static class MetadataReportColumn
    {
        public const string SourceId = "SourceId";
        /// <summary>
        /// Lookups use the string values, which differ in casing from some constant names; for
        /// example, StartTimestamp holds StartTimeStamp.
        /// </summary>
        public const string StartTimestamp = "StartTimeStamp";
        public const string EventTimestamp = "EventTimestamp";
        public const string EndTimestamp = "EndTimeStamp";
        public const string Attribute = "Attribute";
        public const string Thumbnail = "Thumbnail";
        public const string Background = "Background";
        public const string AdrPlate = "AdrPlate";
        public const string LprWatchList = "LprWatchList";
    }

    public enum ScenarioType
    {
        Normal,
        AdvanceMotion,
        RegionEntry,
        LineCrossing,
        RegionLoitering,
    }
}
