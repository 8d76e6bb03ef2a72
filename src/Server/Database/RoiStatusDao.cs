/*
 * Keeps one integer status per guid in the roi_status table, offering a bulk load into a
 * dictionary, a single-row upsert and a single-row delete. Each call opens and disposes its own
 * connection from the RoleDatabase configuration, so the methods share no state and can be called
 * in any order. Database errors are logged and not rethrown, which leaves callers with an empty or
 * partial result or a silent no-op.
 */
using System;
using System.Collections.Generic;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Microsoft.Data.SqlClient;

namespace SmartSearch.Plugin.Server.Database
{
    /// <summary>
    /// Data Access Object for the roi_status table.
    /// Stores a status value per object guid.
    /// </summary>
    class RoiStatusDao
    {
        static readonly Logger _logger = Logger.CreateClassLogger(typeof(RoiStatusDao));
        readonly RoleDatabase _db;

        public RoiStatusDao(RoleDatabase db)
        {
            _db = db;
        }

        /// <summary>
        /// Loads all roi_status rows: guid -> status.
        /// </summary>
        public Dictionary<Guid, int> LoadAll()
        {
            // Returned even when the query fails part way, holding only the rows read before the
            // error.
            var result = new Dictionary<Guid, int>();
            using (var conn = _db.DbConfiguration.CreateSqlDatabaseConnection())
            using (var cmd  = new SqlCommand("SELECT guid, status FROM roi_status", conn))
            {
                try
                {
                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Guid guid   = reader.GetGuid(0);
                            // A NULL status is read as 0, so after loading it cannot be told apart
                            // from a stored 0.
                            int  status = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                            // Indexer assignment is used rather than Add, so a guid that appears
                            // twice does not throw and the later row overwrites the earlier one.
                            result[guid] = status;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex, "Failed to load roi_status: " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Upserts a single roi_status row (insert or replace by guid).
        /// </summary>
        public void Save(Guid guid, int status)
        {
            // The existence check chooses between UPDATE and INSERT within one batch; for example,
            // saving status 3 for a guid that already has a row changes only its status column to
            // 3.
            using (var conn = _db.DbConfiguration.CreateSqlDatabaseConnection())
            using (var cmd  = new SqlCommand(
                "IF EXISTS (SELECT 1 FROM roi_status WHERE guid = @guid) " +
                "UPDATE roi_status SET status = @status WHERE guid = @guid " +
                "ELSE " +
                "INSERT INTO roi_status (guid, status) VALUES (@guid, @status)", conn))
            {
                cmd.Parameters.Add(new SqlParameter("@guid",   System.Data.SqlDbType.UniqueIdentifier) { Value = guid });
                cmd.Parameters.Add(new SqlParameter("@status", System.Data.SqlDbType.Int)              { Value = status });

                try
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex, string.Format("Failed to save roi_status for {0}: {1}", guid, ex.Message));
                }
            }
        }

        /// <summary>
        /// Deletes a single roi_status row by guid.
        /// </summary>
        public void Delete(Guid guid)
        {
            using (var conn = _db.DbConfiguration.CreateSqlDatabaseConnection())
            using (var cmd  = new SqlCommand("DELETE FROM roi_status WHERE guid = @guid", conn))
            {
                cmd.Parameters.Add(new SqlParameter("@guid", System.Data.SqlDbType.UniqueIdentifier) { Value = guid });
                try
                {
                    conn.Open();
                    // Deleting a guid that has no row affects zero rows and logs nothing.
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex, string.Format("Failed to delete roi_status for {0}: {1}", guid, ex.Message));
                }
            }
        }
    }
}
