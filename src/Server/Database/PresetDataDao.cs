/*
 * Reads, upserts and deletes rows of the preset_data table, mapping each row to a PresetDataInfo.
 * Every method builds its own connection from the shared RoleDatabase configuration, opens it,
 * runs one parameterized command and disposes both when done, so the methods keep no state between
 * calls and need no call order. Database errors are logged and swallowed rather than thrown. Null
 * columns are mapped to defaults on read, and Save writes those same defaults back as NULL, so a
 * row keeps its values through a load-and-save round trip.
 */
using System;
using System.Collections.Generic;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Microsoft.Data.SqlClient;
using SmartSearch.Plugin.Common;

namespace SmartSearch.Plugin.Server.Database
{
    /// <summary>
    /// Data Access Object for the preset_data table.
    /// </summary>
    class PresetDataDao
    {
        static readonly Logger _logger = Logger.CreateClassLogger(typeof(PresetDataDao));
        /// <summary>
        /// Source of the connection configuration, read at every call, so no connection stays open
        /// between calls.
        /// </summary>
        readonly RoleDatabase _db;

        public PresetDataDao(RoleDatabase db)
        {
            _db = db;
        }

        /// <summary>
        /// Loads all preset data from the database.
        /// Table: preset_data (guid UNIQUEIDENTIFIER, ts BIGINT, name NVARCHAR(128), actionId UNIQUEIDENTIFIER, cams VARCHAR(MAX))
        /// </summary>
        public List<PresetDataInfo> LoadAll()
        {
            // Created before the try so that a failure part way through the read still returns the
            // rows already added, or an empty list if the connection or query fails.
            var result = new List<PresetDataInfo>();
            using (var conn = _db.DbConfiguration.CreateSqlDatabaseConnection())
            using (var cmd  = new SqlCommand("SELECT guid, ts, name, actionId, cams FROM preset_data", conn))
            {
                try
                {
                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Columns are read by ordinal, so the indexes must match the SELECT
                            // list order. A NULL ts becomes 0, a NULL actionId becomes Guid.Empty,
                            // and a NULL name or cams stays null.
                            result.Add(new PresetDataInfo
                            {
                                guid     = reader.GetGuid(0),
                                ts       = reader.IsDBNull(1) ? 0L : reader.GetInt64(1),
                                name     = reader.IsDBNull(2) ? null : reader.GetString(2),
                                actionId = reader.IsDBNull(3) ? Guid.Empty : reader.GetGuid(3),
                                cams     = reader.IsDBNull(4) ? null : reader.GetString(4)
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown, so callers receive the partial or empty list
                    // and cannot tell it apart from a genuinely short table.
                    _logger.TraceError(ex, "Failed to load preset_data: " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Upserts a single PresetDataInfo row (insert or replace by guid).
        /// </summary>
        internal void Save(PresetDataInfo item)
        {
            using (var conn = _db.DbConfiguration.CreateSqlDatabaseConnection())
            using (var cmd  = new SqlCommand(
                "IF EXISTS (SELECT 1 FROM preset_data WHERE guid = @guid) " +
                "UPDATE preset_data SET ts=@ts, name=@name, actionId=@actionId, cams=@cams WHERE guid=@guid " +
                "ELSE " +
                "INSERT INTO preset_data (guid, ts, name, actionId, cams) VALUES (@guid, @ts, @name, @actionId, @cams)", conn))
            {
                cmd.Parameters.Add(new SqlParameter("@guid",     System.Data.SqlDbType.UniqueIdentifier) { Value = item.guid });
                cmd.Parameters.Add(new SqlParameter("@ts",       System.Data.SqlDbType.BigInt)            { Value = item.ts });
                cmd.Parameters.Add(new SqlParameter("@name",     System.Data.SqlDbType.NVarChar, 128)     { Value = (object)item.name ?? DBNull.Value });
                // Guid.Empty is written as NULL, the inverse of LoadAll, which maps a NULL
                // actionId back to Guid.Empty.
                cmd.Parameters.Add(new SqlParameter("@actionId", System.Data.SqlDbType.UniqueIdentifier) { Value = item.actionId == Guid.Empty ? (object)DBNull.Value : item.actionId });
                // A size of -1 declares VARCHAR(MAX), matching the unbounded cams column.
                cmd.Parameters.Add(new SqlParameter("@cams",     System.Data.SqlDbType.VarChar, -1)       { Value = (object)item.cams ?? DBNull.Value });

                try
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Failures are only logged, so Save returns normally whether or not the row
                    // was written.
                    _logger.TraceError(ex, string.Format("Failed to save preset_data {0}: {1}", item.guid, ex.Message));
                }
            }
        }

        /// <summary>
        /// Deletes a single preset_data row by guid.
        /// </summary>
        internal void DeleteOne(Guid guid)
        {
            using (var conn = _db.DbConfiguration.CreateSqlDatabaseConnection())
            using (var cmd  = new SqlCommand("DELETE FROM preset_data WHERE guid = @guid", conn))
            {
                cmd.Parameters.Add(new SqlParameter("@guid", System.Data.SqlDbType.UniqueIdentifier) { Value = guid });
                try
                {
                    conn.Open();
                    // A guid with no matching row deletes nothing and raises no error.
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex, string.Format("Failed to delete preset_data {0}: {1}", guid, ex.Message));
                }
            }
        }
    }
}
