/*
 * Defines the contract for a report handler. RoleQuery sets Engine and the four callbacks before
 * awaiting Search, and the handler reports rows, a too-many warning or completion through them.
 * RoleQuery calls Close on completion, on finish or on shutdown.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.EventsArgs;

namespace SmartSearch.Plugin.Server.CustomReport
{
    public abstract class RoleReportHandler
    {
        public delegate bool FnIsQueryValid((Guid queryId, int messageId) key);
        public delegate void FnReportResult(ReportQueryReceivedEventArgs args, DataSet results);
        public delegate void FnQueryTooMany(ReportQueryReceivedEventArgs args);
        public delegate void FnQueryCompleted(ReportQueryReceivedEventArgs args);

        public IEngine Engine;

        public FnIsQueryValid IsQueryValid;
        public FnReportResult OnReportResult;
        public FnQueryTooMany OnQueryTooMany;
        public FnQueryCompleted OnQueryCompleted;

        public abstract Task Search(IEngine engine, ReportQueryReceivedEventArgs args, CancellationToken cancellationToken);
        public abstract void Close();
    }
}
