/*
 * Reads, upserts and deletes ActionDataInfo rows in the action_data table, keyed by the guid
 * column. Each method opens its own connection from the RoleDatabase's DbConfiguration and
 * disposes it before returning, so no state is shared between calls. Database errors never reach
 * the caller: each method logs them and carries on, so a failed write looks the same as a
 * successful one.
 */
using Genetec.Sdk.Diagnostics.Logging.Core;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using SmartSearch.Plugin.Common;

namespace SmartSearch.Plugin.Server.Database
{
    internal class ActionDataDao
    {
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(ActionDataDao));
        private readonly RoleDatabase _db;

        public ActionDataDao(RoleDatabase db)
        {
            _db = db;
        }

        /// <summary>
        /// Returns one item per row in whatever order the server yields, since there is no ORDER
        /// BY; an empty table gives an empty list, never null.
        /// </summary>
        public List<ActionDataInfo> LoadAll()
        {
            // The column order fixes the ordinals used by the reader below, so adding or moving a
            // column means renumbering every getter; desc is bracketed because DESC is a reserved
            // word in T-SQL.
            const string sql = "SELECT guid, ts, buildin, name, [desc], icon, actionType, url, body, expected, cams" +
                               " FROM action_data";
            var items = new List<ActionDataInfo>();
            using (var connection = _db.DbConfiguration.CreateSqlDatabaseConnection())
            using (var command = new SqlCommand(sql, connection))
            {
                try
                {
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // guid is read with no null check, so that column must hold a value. A
                            // NULL ts becomes 0 and any other NULL becomes a null string; for
                            // example, a row with only guid set gives ts 0 and every text field
                            // null.
                            items.Add(new ActionDataInfo
                            {
                                guid = reader.GetGuid(0),
                                ts = reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
                                buildin = reader.IsDBNull(2) ? null : reader.GetString(2),
                                name = reader.IsDBNull(3) ? null : reader.GetString(3),
                                desc = reader.IsDBNull(4) ? null : reader.GetString(4),
                                icon = reader.IsDBNull(5) ? null : reader.GetString(5),
                                actionType = reader.IsDBNull(6) ? null : reader.GetString(6),
                                url = reader.IsDBNull(7) ? null : reader.GetString(7),
                                body = reader.IsDBNull(8) ? null : reader.GetString(8),
                                expected = reader.IsDBNull(9) ? null : reader.GetString(9),
                                cams = reader.IsDBNull(10) ? null : reader.GetString(10)
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Rows read before an error stay in the list, so a failure part-way returns a
                    // partial list instead of throwing.
                    _logger.TraceError(ex, "Failed to load action_data: " + ex.Message);
                }

                return items;
            }
        }

        /// <summary>
        /// Upsert by guid in a single batch: an existing row has every column overwritten, and a
        /// missing one is inserted, so callers need not know whether the item was saved before.
        /// </summary>
        internal void Save(ActionDataInfo item)
        {
            const string sql =
                "IF EXISTS (SELECT 1 FROM action_data WHERE guid = @guid) " +
                "UPDATE action_data SET ts=@ts, buildin=@buildin, name=@name, [desc]=@desc," +
                " icon=@icon, actionType=@actionType, url=@url, body=@body, expected=@expected, cams=@cams" +
                " WHERE guid=@guid " +
                "ELSE INSERT INTO action_data" +
                " (guid, ts, buildin, name, [desc], icon, actionType, url, body, expected, cams)" +
                " VALUES (@guid, @ts, @buildin, @name, @desc, @icon, @actionType, @url, @body, @expected, @cams)";

            using (var connection = _db.DbConfiguration.CreateSqlDatabaseConnection())
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add(new SqlParameter("@guid", SqlDbType.UniqueIdentifier) { Value = item.guid });
                command.Parameters.Add(new SqlParameter("@ts", SqlDbType.BigInt) { Value = item.ts });
                // Null strings are sent as DBNull and stored as SQL NULL, which LoadAll turns back
                // into null; the length -1 used for url, body, expected and cams marks a
                // max-length type.
                command.Parameters.Add(new SqlParameter("@buildin", SqlDbType.VarChar, 32) { Value = (object)item.buildin ?? DBNull.Value });
                command.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 128) { Value = (object)item.name ?? DBNull.Value });
                command.Parameters.Add(new SqlParameter("@desc", SqlDbType.NVarChar, 128) { Value = (object)item.desc ?? DBNull.Value });
                command.Parameters.Add(new SqlParameter("@icon", SqlDbType.VarChar, 256) { Value = (object)item.icon ?? DBNull.Value });
                command.Parameters.Add(new SqlParameter("@actionType", SqlDbType.VarChar, 32) { Value = (object)item.actionType ?? DBNull.Value });
                command.Parameters.Add(new SqlParameter("@url", SqlDbType.NVarChar, -1) { Value = (object)item.url ?? DBNull.Value });
                command.Parameters.Add(new SqlParameter("@body", SqlDbType.NVarChar, -1) { Value = (object)item.body ?? DBNull.Value });
                command.Parameters.Add(new SqlParameter("@expected", SqlDbType.NVarChar, -1) { Value = (object)item.expected ?? DBNull.Value });
                command.Parameters.Add(new SqlParameter("@cams", SqlDbType.VarChar, -1) { Value = (object)item.cams ?? DBNull.Value });

                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // The error is logged with the item's guid and not rethrown, so the caller
                    // gets no sign that the save failed.
                    _logger.TraceError(ex, string.Format("Failed to save action_data {0}: {1}", item.guid, ex.Message));
                }
            }
        }

        /// <summary>
        /// A guid with no matching row deletes nothing and is not treated as an error.
        /// </summary>
        internal void DeleteOne(Guid guid)
        {
            const string sql = "DELETE FROM action_data WHERE guid = @guid";

            using (var connection = _db.DbConfiguration.CreateSqlDatabaseConnection())
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add(new SqlParameter("@guid", SqlDbType.UniqueIdentifier) { Value = guid });

                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex, string.Format("Failed to delete action_data {0}: {1}", guid, ex.Message));
                }
            }
        }
    }
}
