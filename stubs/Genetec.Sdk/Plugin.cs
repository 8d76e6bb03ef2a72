// Stand-in of the platform SDK, written from the project's calls: the server role base and what the host drives on it.
using System;
using System.Collections.Generic;
using System.Linq;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Plugin.Interfaces;
using Genetec.Sdk.Plugin.Objects;
using Genetec.Sdk.Queries;

namespace Genetec.Sdk.Plugin
{
  public abstract class Plugin : IDisposable
  {
    private readonly List<PluginStateEntry> _states = new List<PluginStateEntry>();
    private Engine _engine;

    public IEngine Engine => _engine;
    public Guid PluginGuid { get; private set; }
    public Logger Logger { get; private set; }

    public virtual List<ReportQueryType> SupportedQueries => new List<ReportQueryType>();
    public virtual List<Guid> SupportedCustomReports => new List<Guid>();
    public virtual List<EventType> SupportedEventSubscription => new List<EventType>();

    /// <summary>
    /// Host side: does the platform's part of starting a role. Hands the plugin the engine, its
    /// role guid and a logger, gives a database-supporting plugin the database information when
    /// one is passed, then calls OnPluginLoaded and OnPluginStart. From then on the engine's
    /// ReportManager.SendQuery/CancelQuery reach the plugin.
    /// </summary>
    public static void Load(Plugin plugin, Engine engine, Guid pluginGuid, DatabaseConfiguration database = null)
    {
      plugin._engine = engine;
      plugin.PluginGuid = pluginGuid;
      plugin.Logger = Logger.CreateClassLogger(plugin.GetType());
      if (database != null && plugin is IPluginDatabaseSupport support)
        support.DatabaseManager.SetDatabaseInformation(database);
      plugin.OnPluginLoaded();
      lock (engine.Plugins) engine.Plugins.Add(plugin);
      plugin.OnPluginStart();
    }

    /// <summary>The states the plugin reported through ModifyPluginState, oldest first.</summary>
    public List<PluginStateEntry> PluginStates
    {
      get { lock (_states) return _states.ToList(); }
    }

    protected void ModifyPluginState(PluginStateEntry entry)
    {
      lock (_states) _states.Add(entry);
      Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} STATE {GetType().Name}: {entry.Name} = {entry.Description}");
    }

    protected virtual void OnPluginLoaded() { }
    protected virtual void OnPluginStart() { }
    protected virtual void OnCurrentServerCertificateChanged() { }
    protected virtual void OnQueryReceived(ReportQueryReceivedEventArgs args) { }
    protected virtual void OnQueryCancelled(ReportQueryCancelledEventArgs args) { }
    protected virtual void Dispose(bool disposing) { }

    internal bool Supports(ReportQuery query)
    {
      return query is CustomQuery custom
        && SupportedQueries.Contains(ReportQueryType.CustomReportQuery)
        && SupportedCustomReports.Contains(custom.CustomReportId);
    }

    internal void ReceiveQuery(ReportQueryReceivedEventArgs args) => OnQueryReceived(args);

    internal void CancelQuery(ReportQueryCancelledEventArgs args) => OnQueryCancelled(args);

    /// <summary>Stops the plugin: the engine no longer routes queries to it, then Dispose(true).</summary>
    public void Dispose()
    {
      if (_engine != null)
      {
        lock (_engine.Plugins) _engine.Plugins.Remove(this);
      }
      Dispose(true);
    }
  }

  public abstract class PluginDescriptor
  {
    public virtual string Name => null;
    public virtual string Description => null;
    public virtual Guid PluginGuid => Guid.Empty;
    public virtual string SpecificDefaultConfig => null;
    public virtual bool IsSingleInstance => false;
    public virtual List<string> ApplicationId => new List<string>();
  }

  [AttributeUsage(AttributeTargets.Class)]
  public class PluginPropertyAttribute : Attribute
  {
    public PluginPropertyAttribute(Type descriptor) { Descriptor = descriptor; }
    public Type Descriptor { get; }
  }

  public class PluginStateEntry
  {
    public PluginStateEntry(string name, string description)
    {
      Name = name;
      Description = description;
    }

    public string Name { get; }
    public string Description { get; }
  }

  public abstract class DatabaseManager
  {
    public abstract string GetSpecificCreationScript(string databaseName);
    public abstract void SetDatabaseInformation(DatabaseConfiguration databaseConfiguration);
    public abstract void OnDatabaseStateChanged(DatabaseNotification notification);
    public abstract void DatabaseCleanup(string name, int retentionPeriod);
  }

  public enum DatabaseState { Unknown, Connected, Disconnected }
}

namespace Genetec.Sdk.Plugin.Interfaces
{
  public interface IPluginDatabaseSupport
  {
    DatabaseManager DatabaseManager { get; }
  }
}

namespace Genetec.Sdk.Plugin.Objects
{
  public class DatabaseConfiguration
  {
    public DatabaseConfiguration(string connectionString) { ConnectionString = connectionString; }

    public string ConnectionString { get; }

    public Microsoft.Data.SqlClient.SqlConnection CreateSqlDatabaseConnection()
    {
      return new Microsoft.Data.SqlClient.SqlConnection(ConnectionString);
    }
  }

  public class DatabaseNotification
  {
    public DatabaseNotification(DatabaseState state) { State = state; }
    public DatabaseState State { get; }
  }
}
