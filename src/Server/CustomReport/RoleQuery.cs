/*
 * Dispatches custom report queries to per-query handlers and relays their results and completion
 * through the engine's report manager. OnQueryReceived creates a handler from the factory map for
 * the query's report id and wires its callbacks back to this class. It registers the handler under
 * the (query id, message id) key and awaits its search, while rows, the too-many warning and
 * completion come back through the callbacks. The concurrent _queries map is the shared state: a
 * key's presence means the query is live, and whichever of SendQueryCompleted or OnQueryFinished
 * removes it first closes the handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;

using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Workflows;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Media.Queries;

using SmartSearch.Plugin.Common;

namespace SmartSearch.Plugin.Server.CustomReport
{
    internal class RoleQuery
    {
        /// <summary>
        /// Holds the one report id, which matches the only key in _newReportHandlers.
        /// </summary>
        public static List<Guid> SupportedReportIds = new List<Guid>() { Global.SearchReportId };

        private delegate RoleReportHandler FnNewReportHandler();

        private struct QueryParams { public RoleReportHandler reportHandler; public CancellationTokenSource cancelToken; }

        public RoleQuery(IEngine engine, Guid pluginGuid)
        {
            _engine = engine;
            _pluginGuid = pluginGuid;
            // The plugin entity's Guid is stamped as ResultSource on every result sent.
            _sourceGuid = _engine.GetEntity(pluginGuid).Guid;
        }

        /// <summary>
        /// Closes every registered handler and empties the map, after which IsQueryValid is false
        /// for every key, so any later results or completions are dropped.
        /// </summary>
        public void Close()
        {
            foreach (var query in _queries)
            {
                query.Value.reportHandler.Close();
            }
            _queries.Clear();
        }

        public async Task OnQueryReceived(ReportQueryReceivedEventArgs args)
        {
            var customQuery = args.Query as CustomQuery;
            if (customQuery == null) return;

            // Queries that are not a CustomQuery, or whose report id has no factory, are ignored
            // without any reply.
            if (!_newReportHandlers.TryGetValue(customQuery.CustomReportId, out var fnHandler)) return;

            var cancelToken = new CancellationTokenSource();
            var reportHandler = fnHandler();
            reportHandler.Engine = _engine;
            reportHandler.IsQueryValid = IsQueryValid;
            reportHandler.OnReportResult = DoReportResult;
            reportHandler.OnQueryTooMany = DoQueryTooMany;
            reportHandler.OnQueryCompleted = DoQueryCompleted;

            var queryParams = new QueryParams
            {
                cancelToken = cancelToken,
                reportHandler = reportHandler
            };

            var key = (args.Query.QueryId, args.MessageId);
            // The key is registered before the search starts so that the handler's IsQueryValid
            // checks pass during it; a second query with the same key is logged and its new
            // handler gets no search.
            if (_queries.TryAdd(key, queryParams))
            {
                try
                {
                    // If the search throws, failure is reported with the exception message, unless
                    // the key was already removed, in which case nothing is sent.
                    await reportHandler.Search(_engine, args, cancelToken.Token);
                }
                catch (Exception e)
                {
                    _logger.TraceError(e, $"OnQueryReceived Exception: {e.Message}");
                    SendQueryCompleted(args, false, errorMessage: e.Message);
                }
            }
            else
            {
                GlobalLogger.Info(_logger, $"dup QueryId:{args.Query.QueryId}");
            }
        }

        /// <summary>
        /// Removing the key first turns any later results or completion from the handler into
        /// no-ops; then the search is cancelled and the handler closed. An unknown or
        /// already-completed key does nothing.
        /// </summary>
        public void OnQueryFinished(Guid queryId, int messageId)
        {
            var key = (queryId, messageId);
            if (_queries.TryRemove(key, out var queryParam))
            {
                queryParam.cancelToken.Cancel();
                queryParam.reportHandler.Close();
            }
        }

        private bool IsQueryValid((Guid queryId, int messageId) key)
        {
            return _queries.ContainsKey(key);
        }

        /// <summary>
        /// Results for a key no longer registered are dropped. Every batch is marked Succeeded; a
        /// send failure is only logged and leaves the query registered.
        /// </summary>
        private void DoReportResult(ReportQueryReceivedEventArgs args, DataSet results)
        {
            var key = (args.Query.QueryId, args.MessageId);
            if (!IsQueryValid(key)) return;
            try
            {
                var reportManager = _engine.ReportManager;
                var id = args.MessageId;
                var queryResults = new ReportQueryResults(ReportQueryType.Custom) { Results = results };
                queryResults.QuerySource = args.QuerySource;
                queryResults.ResultSource = _sourceGuid;
                queryResults.Succeeded = true;
                queryResults.WaitForCompletion = false;

                reportManager.SendQueryResult(id, queryResults);
            }
            catch (Exception e)
            {
                _logger.TraceError(e, $"DoReportResult Exception: {e.Message}");
            }
        }

        /// <summary>
        /// Ends the query as successful, but with a QueryResultTooLarge error at Warning severity.
        /// </summary>
        private void DoQueryTooMany(ReportQueryReceivedEventArgs args)
        {
            SendQueryCompleted(args, true, ReportError.QueryResultTooLarge, Severity.Warning);
        }

        private void DoQueryCompleted(ReportQueryReceivedEventArgs args)
        {
            SendQueryCompleted(args, true);
        }

        private void SendQueryCompleted(ReportQueryReceivedEventArgs args, bool successful,
                    ReportError reportError = ReportError.NoError, 
                    Severity severity = Severity.None,
                    string errorMessage = null)
        {
            // TryRemove makes completion happen at most once per key: a repeat call, or one after
            // OnQueryFinished or Close, returns without sending.
            var key = (args.Query.QueryId, args.MessageId);
            if (!_queries.TryRemove(key, out var queryParams))
            {
                return;
            }
            // The search has ended when it completes, so its handler and token are released.
            queryParams.reportHandler.Close();
            queryParams.cancelToken.Dispose();

            _engine.ReportManager.SendQueryCompleted(args.MessageId, args.QuerySource, _pluginGuid, 
                successful, reportError, severity, errorMessage);
        }

        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(RoleQuery));
        
        private IEngine _engine;
        private Guid _pluginGuid;
        private Guid _sourceGuid;

        /// <summary>
        /// Live queries: a key is present from registration until the first of completion, finish
        /// or Close.
        /// </summary>
        private readonly ConcurrentDictionary<(Guid queryId, int messageId), QueryParams> _queries = 
            new ConcurrentDictionary<(Guid queryId, int messageId), QueryParams>();

        /// <summary>
        /// Factory per report id; each query gets a new handler instance.
        /// </summary>
        private readonly Dictionary<Guid, FnNewReportHandler> _newReportHandlers = new Dictionary<Guid, FnNewReportHandler>
        {
            {Global.SearchReportId, () => new QueryMetadata() }
        };
    }
}
