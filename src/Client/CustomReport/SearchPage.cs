/*
 * Defines a report page registered through PageAttribute with SearchPageDescriptor. Its Fields
 * list fixes the result columns in display order: a camera source column, three timestamps, an
 * attribute message and three image columns, the last of them hidden at first. The overrides
 * enable tiles and the time-range and entity filters, limit entity choices to cameras and disable
 * charts. They also give the base page a single SearchPageFilter instance as its custom filter.
 */
using Genetec.Sdk;
using Genetec.Sdk.Workspace.Pages;
using System.Collections.Generic;

namespace SmartSearch.Plugin.Client.CustomReport
{
    [Genetec.Sdk.Workspace.Pages.PageAttribute(typeof(SearchPageDescriptor))]
    public class SearchPage : ReportPage
    {
        /// <summary>
        /// Only SourceId sets IsSource to true. Each Image field caps images at 160 high and 90
        /// wide and starts with a 90-wide column.
        /// </summary>
        public override List<ReportField> Fields { get; } = new List<ReportField>
        {
            new ReportField
            {
                Type = ReportFieldType.String,
                Name = "SourceId",
                DisplayName = "Camera",
                IsSource = true,
                InitialWidth = 220,
                IsVisible = true
            },
            new ReportField
            {
                Type = ReportFieldType.DateTime,
                Name = "StartTimeStamp",
                DisplayName = "Start Time",
                InitialWidth = 140,
                IsVisible = true
            },
            new ReportField
            {
                Type = ReportFieldType.DateTime,
                Name = "EventTimestamp",
                DisplayName = "Event Time",
                IsSource = false,
                InitialWidth = 140,
                IsVisible = true
            },
            new ReportField
            {
                Type = ReportFieldType.DateTime,
                Name = "EndTimeStamp",
                DisplayName = "End Time",
                InitialWidth = 140,
                IsVisible = true
            },
            new ReportField
            {
                Type = ReportFieldType.Message,
                Name = "Attribute",
                DisplayName = "Attribute",
                InitialWidth = 200,
                IsVisible = true
            },
            new ReportField
            {
                Type = ReportFieldType.Image,
                Name = "Thumbnail",
                DisplayName = "Thumbnail",
                ImageMaxHeight = 160,
                ImageMaxWidth = 90,
                InitialWidth = 90,
                IsVisible = true
            },
            new ReportField
            {
                Type = ReportFieldType.Image,
                Name = "Background",
                DisplayName = "Background",
                ImageMaxHeight = 160,
                ImageMaxWidth = 90,
                InitialWidth = 90,
                IsVisible = true
            },
            new ReportField
            {
                Type = ReportFieldType.Image,
                Name = "AdrPlate",
                DisplayName = "ADR Plate",
                ImageMaxHeight = 160,
                ImageMaxWidth = 90,
                InitialWidth = 90,
                IsVisible = false
            },
        };

        public override bool SupportsTiles => true;
        protected override ReportFilter CustomFilter => _mPageFilter;
        protected override bool DisplayTimeRangeFilter => true;
        protected override bool DisplayEntityFilter => true;
        /// <summary>
        /// Limits the entity filter to cameras.
        /// </summary>
        protected override List<EntityType> EntityTypes { get; } = new List<EntityType> { EntityType.Camera, };
        public override bool SupportsCharts => false;
        /// <summary>
        /// A single filter instance lives as long as the page, so CustomFilter returns the same
        /// object on every call.
        /// </summary>
        private readonly SearchPageFilter _mPageFilter = new SearchPageFilter();

    }
}
