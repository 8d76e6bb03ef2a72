/*
 * Turns one search metadata record into a single-row report result for a custom report query. The
 * constructor passes DoSearchResult to the base class's SetSearchResultMethod. Each call checks
 * that the query, keyed by query id and message id, is still valid, then builds a fresh table with
 * a fixed column set. It fills one row from the metadata, adding images only when asked, and hands
 * the one-table data set to OnReportResult. Each record therefore yields its own data set rather
 * than accumulating rows.
 */
using System;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Server.Metadata;
using System.Windows;

namespace SmartSearch.Plugin.Server.CustomReport
{
    internal class QueryMetadata : MetadataSearch
    {

        public QueryMetadata()
        {
            SetSearchResultMethod(this.DoSearchResult);
        }

        /// <summary>
        /// The validity check runs before the awaited image fetch, so a query that has already
        /// ended costs no image work and produces no row.
        /// </summary>
        private async Task DoSearchResult(Genetec.Sdk.EventsArgs.ReportQueryReceivedEventArgs args, SearchMetadata metadata, bool needSnapshot)
        {
            var key = (args.Query.QueryId, args.MessageId);
            if (!IsQueryValid(key)) return;

            DataTable resultsTable = this.CreateDataTable();
            var item = resultsTable.NewRow();
            await FillDataRow(item, metadata, needSnapshot);
            resultsTable.Rows.Add(item);

            var results = new DataSet();
            results.Tables.Add(resultsTable); 

            OnReportResult(args, results);
        }

        /// <summary>
        /// Column names here must match the keys FillDataRow writes, since assigning to a DataRow
        /// by an unknown column name throws; the three image columns hold raw bytes and accept
        /// DBNull.
        /// </summary>
        private DataTable CreateDataTable()
        {
            var table = new DataTable
            {
                Columns =
                    {
                        {"SourceId", typeof(Guid)},
                        {"StartTimeStamp", typeof(DateTime)},
                        {"EndTimeStamp", typeof(DateTime)},
                        {"Attribute", typeof(string)},
                        {"EventTimestamp", typeof(DateTime)}
                    }
            };
            table.Columns.Add("Thumbnail", typeof(byte[])).AllowDBNull = true;
            table.Columns.Add("Background", typeof(byte[])).AllowDBNull = true;
            table.Columns.Add("AdrPlate", typeof(byte[])).AllowDBNull = true;
            table.Columns.Add("LprWatchList", typeof(string));

            return table;
        }

        private async Task FillDataRow(DataRow row, SearchMetadata metadata, bool needSnapshot)
        {
            // The event time is clamped so it is never earlier than the start; e.g. beginTime
            // 10:00:05 with triggerTime 10:00:02 gives EventTimestamp 10:00:05, while a trigger of
            // 10:00:07 is kept as is.
            var triggerTime = metadata.triggerTime < metadata.beginTime ? metadata.beginTime : metadata.triggerTime;
            row["SourceId"] = metadata.sourceId;
            row["StartTimeStamp"]  = metadata.beginTime;
            row["EventTimestamp"]  = triggerTime;
            row["EndTimeStamp"]    =  metadata.endTime;
            row["Attribute"]       = GetAttributeDesc(metadata);

            // Without needSnapshot the Thumbnail, Background and AdrPlate columns are never
            // assigned and stay DBNull.
            if (needSnapshot)
            {
                // The background frame is fetched at the stored triggerTime, not the clamped time
                // written to EventTimestamp.
                var background = await Common.Common.GetThumbnail(Engine, metadata.sourceId, metadata.triggerTime, 1920);
                var thumbnailImage = new byte[0];
                var img = ObjectData.GetObjectImage(metadata.objData);
                // Thumbnail source order: an image embedded in objData comes first; otherwise,
                // when a background came back non-empty and a box is set, the box is cropped from
                // the background; failing both, the thumbnail is an empty array, not DBNull.
                if (img != null && img != string.Empty)
                {
                    // If decoding returns null the empty array is kept, so a bad embedded image
                    // gives an empty thumbnail and does not fall back to cropping.
                    thumbnailImage = Common.Base64.FromBase64String(img) ?? thumbnailImage;
                }
                else if(background.Length != 0 && metadata.box != Rect.Empty)
                {
                    thumbnailImage = JpegImageCropper.CropImage(background, metadata.box, 90);
                }
                row["Thumbnail"] = thumbnailImage;
                row["Background"] = background;

                // Only vehicle objects get a plate image; for any other type AdrPlate stays
                // DBNull.
                if (metadata.objData.objType == ObjType.ObjType_Vehicle)
                {
                    // A missing or undecodable plate image is stored as DBNull; null is refused.
                    row["AdrPlate"] = (object)Common.Base64.FromBase64String(metadata.objData.vehicle?.adrImage) ?? DBNull.Value;
                }
            }
        }

        /// <summary>
        /// Writes one "Label: value" line per non-null attribute of a human or vehicle, trimming
        /// commas from both ends of each value. Other object types, or a missing human or vehicle
        /// record, give an empty string. The final Trim drops the last line break; e.g. gender
        /// "Male," and age "30" yield "Gender: Male" and "Age: 30" on two lines with no trailing
        /// newline.
        /// </summary>
        private string GetAttributeDesc(SearchMetadata metadata)
        {
            StringBuilder builder = new StringBuilder(); 
            if (metadata.objData.objType == ObjType.ObjType_Human)
            {
                HumanData human = metadata.objData.human;
                if (human == null)  return "";
                if (human.topColorName != null) { builder.Append("Clothing upper color: ").AppendLine(human.topColorName.Trim(','));}
                if (human.bottomColorName != null) { builder.Append("Clothing lower color: ").AppendLine(human.bottomColorName.Trim(','));}
                if (human.hat != null) { builder.Append("Hat: ").AppendLine(human.hat.Trim(','));}
                if (human.glasses != null) { builder.Append("Glasses: ").AppendLine(human.glasses.Trim(','));}
                if (human.mask != null) { builder.Append("Face mask: ").AppendLine(human.mask.Trim(','));}
                if (human.gender != null) { builder.Append("Gender: ").AppendLine(human.gender.Trim(','));}
                if (human.age != null) { builder.Append("Age: ").AppendLine(human.age.Trim(','));}
                if (human.helmet != null) { builder.Append("Helmet: ").AppendLine(human.helmet.Trim(','));}
                if (human.vest != null) { builder.Append("Vest: ").AppendLine(human.vest.Trim(','));}
            }
            else if (metadata.objData.objType == ObjType.ObjType_Vehicle)
            {
                VehicleData vehicle = metadata.objData.vehicle;
                if (vehicle == null) return "";
                if (vehicle.plateAdr != null) { builder.Append("ADR Plate: ").AppendLine(vehicle.plateAdr.Trim(','));}
                if (vehicle.countryCode != null) { builder.Append("Country/Region: ").AppendLine(vehicle.countryCode.Trim(','));}
                if (vehicle.region != null) { builder.Append("Detection Region: ").AppendLine(vehicle.region.Trim(','));}
                if (vehicle.direction != null) { builder.Append("Direction: ").AppendLine(vehicle.direction.Trim(','));}
                if (vehicle.plateNumber != null) { builder.Append("License Plate: ").AppendLine(vehicle.plateNumber.Trim(','));}
                if (vehicle.plateColor != null) { builder.Append("Plate Color: ").AppendLine(vehicle.plateColor.Trim(','));}
                if (vehicle.plateType != null) { builder.Append("Plate Type: ").AppendLine(vehicle.plateType.Trim(','));}
                if (vehicle.speed != null) { builder.Append("Speed: ").AppendLine(vehicle.speed.Trim(','));}
                if (vehicle.brand != null) { builder.Append("Vehicle Brand: ").AppendLine(vehicle.brand.Trim(','));}
                if (vehicle.vehicleColor != null) { builder.Append("Vehicle Color: ").AppendLine(vehicle.vehicleColor.Trim(','));}
                if (vehicle.vehicleType != null) { builder.Append("Vehicle Type: ").AppendLine(vehicle.vehicleType.Trim(','));}
            }
            return builder.ToString().Trim();
        }
    }
}
