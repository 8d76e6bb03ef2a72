/*
 * Manages this plugin role's SQL database for the hosting SDK. It supplies the table-creation
 * script, stores the connection configuration, records each state change and re-raises it to
 * subscribers, and writes log rows through an InsertLog stored procedure. InsertLog depends on
 * SetDatabaseInformation having stored a configuration first. Cleanup requests are only logged.
 */
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Plugin.Objects;
using SmartSearch.Plugin.Common;
using System;

namespace SmartSearch.Plugin.Server.Database
{
    public class RoleDatabase : DatabaseManager, IDisposable
    {
        /// <summary>
        /// Each instance creates its own logger, which Dispose releases.
        /// </summary>
        private readonly Genetec.Sdk.Diagnostics.Logging.Core.Logger _logger = Genetec.Sdk.Diagnostics.Logging.Core.Logger.CreateClassLogger(typeof(RoleDatabase));
        private DatabaseConfiguration _dbConfiguration;
        /// <summary>
        /// Stays null until SetDatabaseInformation runs.
        /// </summary>
        internal DatabaseConfiguration DbConfiguration => _dbConfiguration;
        private DatabaseState _dbState;
        private const string s_cleanupLprEventThreshold = "LprEvent";
        /// <summary>
        /// Raised with the new state after _dbState has been updated.
        /// </summary>
        public event Action<DatabaseState> DatabaseStateChanged;

        public RoleDatabase()
        {
        }

        /// <summary>
        /// Disposes this instance's own logger; other instances keep theirs.
        /// </summary>
        public void Dispose()
        {
            // Logs before disposing, so the message is written while the logger is still usable.
            GlobalLogger.Info(_logger, "Dispose");
            _logger.Dispose();
        }

        /// <summary>
        /// Creates five tables, each keyed by a non-null guid; databaseName is only logged. In
        /// action_data, desc is bracketed because DESC is a reserved SQL keyword.
        /// </summary>
        public override string GetSpecificCreationScript(string databaseName)
        {
            GlobalLogger.Info(_logger, $"GetSpecificCreationScript databaseName:{databaseName}");
            //NOTE: if any table is added and the script cannot be created normally, 
            //create the table directly in the SQL table configuration
            return @"
CREATE TABLE cam_auth
(
    guid UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    username NVARCHAR(32) NULL,
    password VARBINARY(128) NULL,
    devtype VARCHAR(32) NULL
);

CREATE TABLE audio_file
(
    guid UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    ts BIGINT NULL,
    name NVARCHAR(256) NULL,
    rate INT NULL,
    channels INT NULL,
    bits INT NULL,
    duration INT NULL,
    data VARBINARY(MAX) NULL,
    buildin VARCHAR(32) NULL
);

CREATE TABLE action_data
(
    guid UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    ts BIGINT NULL,
    buildin VARCHAR(32) NULL,
    name NVARCHAR(128) NULL,
    [desc] NVARCHAR(128) NULL,
    icon VARCHAR(256) NULL,
    actionType VARCHAR(32) NULL,
    url NVARCHAR(MAX) NULL,
    body NVARCHAR(MAX) NULL,
    expected NVARCHAR(MAX) NULL,
    cams VARCHAR(MAX) NULL
);

CREATE TABLE preset_data
(
    guid UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    ts BIGINT NULL,
    name NVARCHAR(128) NULL,
    actionId UNIQUEIDENTIFIER NULL,
    cams VARCHAR(MAX) NULL
);

CREATE TABLE roi_status
(
    guid UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    status INT NOT NULL DEFAULT 0
);";
        }

        public override void SetDatabaseInformation(DatabaseConfiguration databaseConfiguration)
        {
            try
            {
                // Masks credentials before logging, so "Server=x;pwd = abc;" is logged as
                // "Server=x;pwd=***;". $1 keeps the key's original case, and a null configuration
                // is logged as an empty string.
                var maskedConnectionString = System.Text.RegularExpressions.Regex.Replace(
                    databaseConfiguration?.ConnectionString ?? string.Empty,
                    @"(Password|Pwd)\s*=\s*[^;]*",
                    "$1=***",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                GlobalLogger.Info(_logger, $"SetDatabaseInformation config:{maskedConnectionString}");
                // A null configuration is stored as is.
                _dbConfiguration = databaseConfiguration;
            }
            catch (Exception e)
            {
                _logger.TraceError(e, $"SetDatabaseInformation failed: {e}");
            }
        }

        public override void OnDatabaseStateChanged(DatabaseNotification notification)
        {
            try
            {
                // Logs the old state before overwriting it.
                GlobalLogger.Info(_logger, $"OnDatabaseStateChanged State: {_dbState} -> {notification.State}");
                _dbState = notification.State;
                // Subscriber handlers run inside the try, so an exception from a handler is logged
                // here and not passed to the caller, and the state is already updated.
                DatabaseStateChanged?.Invoke(_dbState);
            }
            catch (Exception e)
            {
                _logger.TraceError(e, $"OnDatabaseStateChanged failed: {e}");
            }
        }

        public override void DatabaseCleanup(string name, int retentionPeriod)
        {
            try
            {
                // Only logs the request; no rows are deleted for any name or retention period.
                GlobalLogger.Info(_logger, $"DatabaseCleanup name:{name}, retentionPeriod:{retentionPeriod}");
            }
            catch (Exception e)
            {
                _logger.TraceError(e, $"DatabaseCleanup failed: {e}");
            }
        }

        public void InsertLog(DateTime timestamp, int logLevel, string message)
        {
            // Opens a new connection on every call and disposes it at the end of the call. Getting
            // the connection is outside the try, so a missing configuration throws to the caller.
            using (var conn = _dbConfiguration.CreateSqlDatabaseConnection())
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand("InsertLog", conn))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@Timestamp", timestamp));
                cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@LogLevel", logLevel));
                cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@Message", message));

                // Failures to open or execute are only logged, with the message alone, and the
                // caller is not told the row was not written.
                try
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    _logger.TraceError(e, $"An error occurred while inserting log: {e.Message}");
                }
            }
        }
    }
}
