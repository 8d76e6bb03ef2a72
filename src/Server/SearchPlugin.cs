/*
 * Runs as the server role. On load it reads the role's configuration and builds the request and
 * action handlers. On start it creates the query handler, sets the role's icons and reports its
 * state. Report queries and cancellations are then routed to that query handler, and Dispose tears
 * everything down. Every callback catches and logs its own exceptions, so a failed step leaves the
 * later fields null instead of stopping the host.
 */
using System;
using System.Collections.Generic;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Events;
using Genetec.Sdk.Info;
using Genetec.Sdk.Messaging;
using Genetec.Sdk.Messaging.Messages;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Plugin.Interfaces;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Event;
using SmartSearch.Plugin.Common.Resources;
using SmartSearch.Plugin.Server.CustomAction;
using SmartSearch.Plugin.Server.CustomReport;
using SmartSearch.Plugin.Server.CustomRequst;
using SmartSearch.Plugin.Server.Database;

namespace SmartSearch.Plugin.Server
{
  [PluginProperty(typeof(SearchPluginDescriptor))]
  public class SearchPlugin : Genetec.Sdk.Plugin.Plugin, IPluginDatabaseSupport
  {
    #region fields
    /// <summary>
    /// Created with the plugin and exposed to the platform through DatabaseManager; it is disposed
    /// last, after the handlers it was given.
    /// </summary>
    private readonly DatabaseService _dbService = new DatabaseService();

    private Genetec.Sdk.Entities.Role? _role;
    private RoleConfiguration? _roleConfiguration;
    private RoleAction? _roleAction;
    private RoleEvent? _roleEvent;
    private RoleQuery? _roleQuery;
    private RoleRequest? _roleRequest;
    #endregion

    #region override
    /// <summary>
    /// Only custom report queries are accepted, and SupportedCustomReports narrows them to
    /// RoleQuery's report ids.
    /// </summary>
    public sealed override List<ReportQueryType> SupportedQueries
    {
      get
      {
        return new List<ReportQueryType> { ReportQueryType.CustomReportQuery };
      }
    }

    public override List<Guid> SupportedCustomReports
    {
      get
      {
        return RoleQuery.SupportedReportIds;
      }
    }

    /// <summary>
    /// An empty list subscribes the role to no platform events.
    /// </summary>
    public override List<EventType> SupportedEventSubscription
    {
      get
      {
        return new List<EventType>();
      }
    }

    public Genetec.Sdk.Plugin.DatabaseManager DatabaseManager => _dbService.RoleDatabase;
    #endregion

    #region Dispose
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // The monitor lives in Global, so it is cleared there too and other code sees it as gone.
        if (Global.EntityMonitor != null)
        {
          Global.EntityMonitor.Dispose();
          Global.EntityMonitor = null;
        }

        if (_roleQuery != null)
        {
          _roleQuery.Close();
          _roleQuery = null;
        }

        // The request handler was handed _dbService, so it is disposed before the database service
        // below.
        if (_roleRequest != null)
        {
          _roleRequest.Dispose();
          _roleRequest = null;
        }

        _dbService.Dispose();
      }
    }
    #endregion

    #region OnPluginLoaded
    protected override void OnPluginLoaded()
    {
      try
      {
        Common.Common.LogBuildInfo();     // Must be the first function called
        GlobalLogger.Info(Logger, $"OnPluginLoaded");
        StaticLogger.LogEnabled(Logger);
        // Stored globally so the rest of the plugin shares one monitor.
        Global.EntityMonitor = new EntityMonitor(Engine, false);

        // The role entity is this plugin's own role, looked up by the plugin's GUID.
        _role = (Genetec.Sdk.Entities.Role)Engine.GetEntity(PluginGuid);

        // The raw configuration is logged before parsing, so it is in the log even when
        // Deserialize throws.
        GlobalLogger.Info(Logger, _role.SpecificConfiguration);
        _roleConfiguration = RoleConfiguration.Deserialize(_role.SpecificConfiguration);
        _roleRequest = new RoleRequest(Engine, _dbService, _role, _roleConfiguration);
        _roleRequest.OnPluginLoaded();

        // RoleAction receives the request handler, so the request handler must be created and
        // loaded first.
        _roleAction = new RoleAction(Engine, _roleRequest);
        _roleAction.OnPluginLoaded();
      }
      catch (Exception ex)
      {
        Logger.TraceError(ex, $"OnPluginLoaded failed: {ex}");
      }
    }
    #endregion

    #region OnPluginStart
    protected override void OnPluginStart()
    {
      try
      {
        GlobalLogger.Info(Logger, $"OnPluginStart");

        // _roleAction stays null when loading failed, so it is checked before use.
        if (_roleAction != null)
        {
          _roleAction.OnPluginStart();
        }

        // Created only at start, so a query arriving before this point finds _roleQuery null,
        // throws inside the try and is only logged.
        _roleQuery = new RoleQuery(Engine, PluginGuid);

        // A separate try keeps a failed icon load from skipping the state update below; the
        // failure is logged at info level.
        try
        {
          SetRoleImages();
        }
        catch (Exception ex)
        {
          GlobalLogger.Info(Logger, $"SetImages failed: {ex}");
        }

        ModifyPluginState(new PluginStateEntry("PluginState", "Plugin started"));
      }
      catch (Exception ex)
      {
        Logger.TraceError(ex, $"OnPluginStart failed: {ex}");
      }
    }

    /// <summary>
    /// Kept apart so that a missing WPF runtime fails only this call, inside the caller's try.
    /// </summary>
    private void SetRoleImages()
    {
      _role.SetImages(
        GlobalImage.LoadBitmapImage("Images/" + Global.ManufacturerName + "_manufacturer.png", 0, 0),
        GlobalImage.LoadBitmapImage("Images/" + Global.ManufacturerName + "_manufacturer_256.png", 0, 0));
    }
    #endregion

    #region OnCurrentServerCertificateChanged
    protected override void OnCurrentServerCertificateChanged()
    {
      GlobalLogger.Info(Logger, "OnCurrentServerCertificateChanged");
    }
    #endregion

    #region OnQueryReceived
    /// <summary>
    /// Being async void, nothing can reach a caller, so the try around the await is the only place
    /// errors from the query handler are seen.
    /// </summary>
    protected override async void OnQueryReceived(ReportQueryReceivedEventArgs args)
    {
      try
      {
        GlobalLogger.Info(Logger, $"OnQueryReceived query:{args.Query.QueryId} type:{args.Query.ReportType}");
        await _roleQuery.OnQueryReceived(args);
      }
      catch (Exception ex)
      {
        Logger.TraceError(ex, $"OnQueryReceived failed: {ex}");
      }
    }
    #endregion

    #region OnQueryCancelled
    protected override void OnQueryCancelled(ReportQueryCancelledEventArgs args)
    {
      try
      {
        GlobalLogger.Info(Logger, $"OnQueryCancelled query:{args.QueryId}");
        // Cancellation ends the query through the same finish path, keyed by both the query and
        // message ids.
        _roleQuery.OnQueryFinished(args.QueryId, args.MessageId);
      }
      catch (Exception ex)
      {
        Logger.TraceError(ex, $"OnQueryCancelled failed: {ex}");
      }
    }
    #endregion
  }
}
