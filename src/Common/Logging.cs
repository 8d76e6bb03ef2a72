using System;
using Genetec.Sdk.Diagnostics.Logging.Core;

namespace SmartSearch.Plugin.Common
{
    /// <summary>
    /// Writes through the logger a class was given, at warning level with a prefix, as RoleEvent
    /// does.
    /// </summary>
    public static class GlobalLogger
    {
        public static void Info(Logger logger, string msg)
        {
            logger?.TraceWarning("Info:" + msg);
        }

        public static void Debug(Logger logger, string msg)
        {
            logger?.TraceWarning("Debug:" + msg);
        }
    }

    /// <summary>
    /// Logger for code that has none of its own. Until LogEnabled hands it one, lines go to the
    /// console.
    /// </summary>
    public static class StaticLogger
    {
        private static Logger s_logger;

        public static void LogEnabled(Logger logger)
        {
            s_logger = logger;
        }

        public static void Info(string msg)
        {
            if (s_logger != null) s_logger.TraceWarning("Info:" + msg);
            else Console.WriteLine(msg);
        }

        public static void Error(string msg)
        {
            if (s_logger != null) s_logger.TraceError(null, msg);
            else Console.Error.WriteLine(msg);
        }

        public static void TraceError(Exception ex, string msg)
        {
            if (s_logger != null) s_logger.TraceError(ex, msg);
            else Console.Error.WriteLine(msg + " " + ex);
        }
    }
}
