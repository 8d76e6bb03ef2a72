/*
 * Stores AudioFileInfo records, including the raw audio bytes in the data column, in the
 * audio_file table. Each call uses a fresh connection. Save is an upsert keyed by guid, and
 * DeleteOne removes a row by guid. Errors are logged and not rethrown, so LoadAll can return a
 * partial or empty list, and Save and DeleteOne give no sign of failure.
 */
using Genetec.Sdk.Diagnostics.Logging.Core;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using SmartSearch.Plugin.Common;

namespace SmartSearch.Plugin.Server.Database
{
    internal class AudioFileDao
    {
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(AudioFileDao));
        private readonly RoleDatabase _db;

        public AudioFileDao(RoleDatabase db)
        {
            _db = db;
        }

        /// <summary>
        /// Reads every row into one list, audio bytes included, so memory use grows with the total
        /// size of the stored audio.
        /// </summary>
        public List<AudioFileInfo> LoadAll()
        {
            // The reader below reads columns by position in this list, so any change here means
            // renumbering the getters.
            const string sql = "SELECT guid, ts, name, rate, channels, bits, duration, data, buildin FROM audio_file";
            var items = new List<AudioFileInfo>();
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
                            // A NULL name becomes an empty string rather than null, and NULL
                            // numeric columns become 0, while NULL data and buildin stay null. For
                            // example, a row with only guid and ts set gives name "", rate 0 and
                            // data null.
                            items.Add(new AudioFileInfo
                            {
                                guid = reader.GetGuid(0),
                                ts = reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
                                name = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                rate = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                                channels = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                                bits = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                                duration = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                                data = reader.IsDBNull(7) ? null : (byte[])reader[7],
                                buildin = reader.IsDBNull(8) ? null : reader.GetString(8)
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Rows read before the failure are kept in the returned list.
                    _logger.TraceError(ex, "Failed to load audio_file: " + ex.Message);
                }

                return items;
            }
        }

        /// <summary>
        /// On update every column is overwritten, data included, so a caller that changes only
        /// metadata must still pass the full audio bytes, or the stored audio is replaced.
        /// </summary>
        internal void Save(AudioFileInfo item)
        {
            const string sql =
                "IF EXISTS (SELECT 1 FROM audio_file WHERE guid = @guid)" +
                " UPDATE audio_file SET ts = @ts, name = @name, rate = @rate, channels = @channels," +
                " bits = @bits, duration = @duration, data = @data, buildin = @buildin WHERE guid = @guid" +
                " ELSE INSERT INTO audio_file (guid, ts, name, rate, channels, bits, duration, data, buildin)" +
                " VALUES (@guid, @ts, @name, @rate, @channels, @bits, @duration, @data, @buildin)";

            using (var connection = _db.DbConfiguration.CreateSqlDatabaseConnection())
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add(new SqlParameter("@guid", SqlDbType.UniqueIdentifier) { Value = item.guid });
                command.Parameters.Add(new SqlParameter("@ts", SqlDbType.BigInt) { Value = item.ts });
                command.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 256) { Value = (object)item.name ?? DBNull.Value });
                command.Parameters.Add(new SqlParameter("@rate", SqlDbType.Int) { Value = item.rate });
                command.Parameters.Add(new SqlParameter("@channels", SqlDbType.Int) { Value = item.channels });
                command.Parameters.Add(new SqlParameter("@bits", SqlDbType.Int) { Value = item.bits });
                command.Parameters.Add(new SqlParameter("@duration", SqlDbType.Int) { Value = item.duration });
                // A null data or buildin is sent as DBNull. The length -1 makes data a max-length
                // varbinary.
                command.Parameters.Add(new SqlParameter("@data", SqlDbType.VarBinary, -1) { Value = (object)item.data ?? DBNull.Value });
                command.Parameters.Add(new SqlParameter("@buildin", SqlDbType.VarChar, 32) { Value = (object)item.buildin ?? DBNull.Value });

                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // The failure is logged with the guid and not rethrown.
                    _logger.TraceError(ex, string.Format("Failed to save audio_file {0}: {1}", item.guid, ex.Message));
                }
            }
        }

        /// <summary>
        /// A guid with no matching row deletes nothing and raises no error.
        /// </summary>
        internal void DeleteOne(Guid guid)
        {
            const string sql = "DELETE FROM audio_file WHERE guid = @guid";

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
                    _logger.TraceError(ex, string.Format("Failed to delete audio_file {0}: {1}", guid, ex.Message));
                }
            }
        }
    }
}
