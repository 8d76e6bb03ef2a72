// Stand-in of the platform SDK, written from the project's calls: the engine, its managers and its event arguments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Genetec.Sdk.Actions;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Events;
using Genetec.Sdk.Media;
using Genetec.Sdk.Plugin.Objects;
using Genetec.Sdk.Privileges;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Queries.Video;

namespace Genetec.Sdk
{
  public interface IEngine
  {
    Entity GetEntity(Guid id);
    IEnumerable<Entity> GetEntities(EntityType type);
    SecurityManager SecurityManager { get; }
    ReportManager ReportManager { get; }
    RequestManager RequestManager { get; }
    ActionManager ActionManager { get; }
    event EventHandler<EntitiesAddedEventArgs> EntitiesAdded;
    event EventHandler<EntitiesRemovedEventArgs> EntitiesRemoved;
    event EventHandler<LoggedOnEventArgs> LoggedOn;
    event EventHandler<LoggedOffEventArgs> LoggedOff;
    event EventHandler<ActionReceivedEventArgs> ActionReceived;
  }

  /// <summary>
  /// The in-process engine a host creates. It holds the entities the host adds, and what was
  /// recorded for each camera (thumbnails, metadata frames, audio sent to it).
  /// </summary>
  public class Engine : IEngine
  {
    // The media type the stand-in gives a camera's ONVIF analytics metadata stream.
    private static readonly Guid OnvifAnalyticsStream = new Guid("B23F13AA-1F1D-4D87-865A-D1D706584504");
    private readonly object _lock = new object();
    private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();
    private readonly List<(Guid Camera, DateTime Timestamp, byte[] Jpeg)> _thumbnails = new List<(Guid, DateTime, byte[])>();
    private readonly List<(Guid Stream, DateTime Timestamp, string Xml)> _metadata = new List<(Guid, DateTime, string)>();
    private readonly List<AudioTransmitter> _audioTransmitters = new List<AudioTransmitter>();
    internal readonly List<Plugin.Plugin> Plugins = new List<Plugin.Plugin>();

    public Engine()
    {
      SecurityManager = new SecurityManager();
      ReportManager = new ReportManager(this);
      RequestManager = new RequestManager();
      ActionManager = new ActionManager();
    }

    public SecurityManager SecurityManager { get; }
    public ReportManager ReportManager { get; }
    public RequestManager RequestManager { get; }
    public ActionManager ActionManager { get; }

    public event EventHandler<EntitiesAddedEventArgs> EntitiesAdded;
    public event EventHandler<EntitiesRemovedEventArgs> EntitiesRemoved;
    public event EventHandler<LoggedOnEventArgs> LoggedOn;
    public event EventHandler<LoggedOffEventArgs> LoggedOff;
    public event EventHandler<ActionReceivedEventArgs> ActionReceived;

    public Entity GetEntity(Guid id)
    {
      lock (_lock)
      {
        _entities.TryGetValue(id, out var entity);
        return entity;
      }
    }

    public IEnumerable<Entity> GetEntities(EntityType type)
    {
      lock (_lock)
      {
        return _entities.Values.Where(e => e.EntityType == type).ToList();
      }
    }

    /// <summary>Registers the entity, then raises EntitiesAdded.</summary>
    public void AddEntity(Entity entity)
    {
      lock (_lock)
      {
        _entities[entity.Guid] = entity;
      }
      EntitiesAdded?.Invoke(this, new EntitiesAddedEventArgs(new[] { new EntityUpdate(entity.Guid, entity.EntityType) }));
    }

    /// <summary>Unregisters the entity, then raises EntitiesRemoved; an unknown id does nothing.</summary>
    public void RemoveEntity(Guid id)
    {
      Entity entity;
      lock (_lock)
      {
        if (!_entities.TryGetValue(id, out entity)) return;
        _entities.Remove(id);
      }
      EntitiesRemoved?.Invoke(this, new EntitiesRemovedEventArgs(new[] { new EntityUpdate(entity.Guid, entity.EntityType) }));
    }

    /// <summary>Raises ActionReceived, as the platform does when an event-to-action fires.</summary>
    public void RaiseAction(ActionBase action)
    {
      ActionReceived?.Invoke(this, new ActionReceivedEventArgs(action));
    }

    /// <summary>Records a JPEG frame of the camera's video at the given time.</summary>
    public void RecordThumbnail(Guid camera, DateTime timestamp, byte[] jpeg)
    {
      lock (_lock) _thumbnails.Add((camera, timestamp, jpeg));
    }

    /// <summary>
    /// Records one ONVIF metadata frame (XML text) of the camera at the given time, into the
    /// camera's analytics metadata stream (added to its MetadataStreams on the first record).
    /// </summary>
    public void RecordMetadata(Guid camera, DateTime timestamp, string xml)
    {
      if (!(GetEntity(camera) is Camera cam))
        throw new ArgumentException($"No camera {camera}", nameof(camera));
      MetadataStreamInfo stream;
      lock (cam.MetadataStreams)
      {
        stream = cam.MetadataStreams.FirstOrDefault(s => s.MediaType == OnvifAnalyticsStream);
        if (stream == null)
          cam.MetadataStreams.Add(stream = new MetadataStreamInfo { Name = "Analytics", MediaType = OnvifAnalyticsStream });
      }
      lock (_lock) _metadata.Add((stream.StreamId, timestamp, xml));
    }

    internal List<(DateTime Timestamp, byte[] Jpeg)> GetThumbnails(Guid camera)
    {
      lock (_lock) return _thumbnails.Where(t => t.Camera == camera).OrderBy(t => t.Timestamp).Select(t => (t.Timestamp, t.Jpeg)).ToList();
    }

    internal List<(DateTime Timestamp, string Xml)> GetMetadata(Guid stream)
    {
      lock (_lock) return _metadata.Where(t => t.Stream == stream).OrderBy(t => t.Timestamp).Select(t => (t.Timestamp, t.Xml)).ToList();
    }

    internal void AddAudioTransmitter(AudioTransmitter transmitter)
    {
      lock (_lock) _audioTransmitters.Add(transmitter);
    }

    /// <summary>Every transmitter initialized on this engine, in creation order.</summary>
    public List<AudioTransmitter> AudioTransmitters
    {
      get { lock (_lock) return _audioTransmitters.ToList(); }
    }

    /// <summary>Bytes queued to the camera by all its transmitters.</summary>
    public long GetAudioBytes(Guid camera)
    {
      return AudioTransmitters.Where(t => t.Camera == camera).Sum(t => t.BytesQueued);
    }
  }

  /// <summary>
  /// Keeps one handler per request and response type: a request sent to a role is handed to it,
  /// and the sender gets what the handler gives to SetResponse.
  /// </summary>
  public class RequestManager
  {
    private readonly Dictionary<(Type, Type), Delegate> _handlers = new Dictionary<(Type, Type), Delegate>();

    public void AddRequestHandler<TRequest, TResponse>(Action<TRequest, RequestCompletion<TResponse>> handler)
    {
      lock (_handlers) _handlers[(typeof(TRequest), typeof(TResponse))] = handler;
    }

    public void RemoveRequestHandler<TRequest, TResponse>(Action<TRequest, RequestCompletion<TResponse>> handler)
    {
      lock (_handlers)
      {
        if (_handlers.TryGetValue((typeof(TRequest), typeof(TResponse)), out var current) && Equals(current, handler))
          _handlers.Remove((typeof(TRequest), typeof(TResponse)));
      }
    }

    /// <summary>Runs the handler on the thread pool; fails with SdkException when none is registered.</summary>
    public Task<TResponse> SendRequestAsync<TRequest, TResponse>(Guid recipient, TRequest request)
    {
      Delegate handler;
      lock (_handlers) _handlers.TryGetValue((typeof(TRequest), typeof(TResponse)), out handler);
      if (handler == null)
        return Task.FromException<TResponse>(new SdkException($"No request handler for {typeof(TRequest).Name} on {recipient}"));
      var completion = new RequestCompletion<TResponse>();
      Task.Run(() => ((Action<TRequest, RequestCompletion<TResponse>>)handler)(request, completion));
      return completion.Response.Task;
    }
  }

  /// <summary>How a request handler answers.</summary>
  public class RequestCompletion<TResponse>
  {
    internal readonly TaskCompletionSource<TResponse> Response = new TaskCompletionSource<TResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

    public void SetResponse(TResponse response)
    {
      Response.TrySetResult(response);
    }
  }

  /// <summary>
  /// Creates report queries, hands custom queries to the started plugins that support them, and
  /// keeps what the plugins send back per message id.
  /// </summary>
  public class ReportManager
  {
    private readonly Engine _engine;
    private readonly Dictionary<int, List<ReportQueryResults>> _results = new Dictionary<int, List<ReportQueryResults>>();
    private readonly Dictionary<int, TaskCompletionSource<QueryCompletion>> _completions = new Dictionary<int, TaskCompletionSource<QueryCompletion>>();
    private int _lastMessageId;

    internal ReportManager(Engine engine)
    {
      _engine = engine;
    }

    public ReportQuery CreateReportQuery(ReportType type)
    {
      switch (type)
      {
        case ReportType.Custom: return new CustomQuery(_engine);
        case ReportType.EntityConfiguration: return new EntityConfigurationQuery(_engine);
        case ReportType.VideoThumbnail: return new VideoThumbnailQuery(_engine);
        case ReportType.CameraConfiguration: return new CameraConfigurationQuery(_engine);
        default: return new ReportQuery(_engine, type);
      }
    }

    /// <summary>
    /// Host side: raises the query to every started plugin that supports it (custom queries by
    /// their CustomReportId) and returns the message id its results and completion are kept under.
    /// </summary>
    public int SendQuery(ReportQuery query, Guid querySource)
    {
      int messageId;
      lock (_results)
      {
        messageId = ++_lastMessageId;
        _results[messageId] = new List<ReportQueryResults>();
        _completions[messageId] = new TaskCompletionSource<QueryCompletion>(TaskCreationOptions.RunContinuationsAsynchronously);
      }
      var args = new EventsArgs.ReportQueryReceivedEventArgs(query, messageId, querySource);
      List<Plugin.Plugin> plugins;
      lock (_engine.Plugins) plugins = _engine.Plugins.ToList();
      foreach (var plugin in plugins)
      {
        if (plugin.Supports(query))
          plugin.ReceiveQuery(args);
      }
      return messageId;
    }

    /// <summary>Host side: tells the started plugins that the query was cancelled.</summary>
    public void CancelQuery(Guid queryId, int messageId)
    {
      var args = new EventsArgs.ReportQueryCancelledEventArgs(queryId, messageId);
      List<Plugin.Plugin> plugins;
      lock (_engine.Plugins) plugins = _engine.Plugins.ToList();
      foreach (var plugin in plugins)
        plugin.CancelQuery(args);
    }

    public void SendQueryResult(int messageId, ReportQueryResults results)
    {
      lock (_results)
      {
        if (!_results.TryGetValue(messageId, out var list))
          _results[messageId] = list = new List<ReportQueryResults>();
        list.Add(results);
      }
    }

    public void SendQueryCompleted(int messageId, Guid querySource, Guid resultSource, bool successful, ReportError error, Severity severity, string errorMessage)
    {
      Completion(messageId).TrySetResult(new QueryCompletion(successful, error));
    }

    /// <summary>The results sent so far for the message id.</summary>
    public List<ReportQueryResults> GetResults(int messageId)
    {
      lock (_results) return _results.TryGetValue(messageId, out var list) ? list.ToList() : new List<ReportQueryResults>();
    }

    /// <summary>Completes when SendQueryCompleted was called for the message id.</summary>
    public Task<QueryCompletion> WhenCompleted(int messageId)
    {
      return Completion(messageId).Task;
    }

    private TaskCompletionSource<QueryCompletion> Completion(int messageId)
    {
      lock (_results)
      {
        if (!_completions.TryGetValue(messageId, out var tcs))
          _completions[messageId] = tcs = new TaskCompletionSource<QueryCompletion>(TaskCreationOptions.RunContinuationsAsynchronously);
        return tcs;
      }
    }
  }

  /// <summary>What a plugin passed to ReportManager.SendQueryCompleted.</summary>
  public class QueryCompletion
  {
    public QueryCompletion(bool successful, ReportError error)
    {
      Successful = successful;
      Error = error;
    }

    public bool Successful { get; }
    public ReportError Error { get; }
  }

  public class SecurityManager
  {
    private readonly List<PrivilegeRegistration> _registered = new List<PrivilegeRegistration>();

    public void RegisterPrivileges(IEnumerable<PrivilegeRegistration> privileges)
    {
      lock (_registered) _registered.AddRange(privileges);
    }

    /// <summary>Every privilege is granted here.</summary>
    public bool IsPrivilegeGranted(Guid privilege)
    {
      return true;
    }
  }

  /// <summary>Builds events; a raised event goes nowhere here.</summary>
  public class ActionManager
  {
    public Event BuildEvent(EventType type, Guid sourceEntity)
    {
      var e = type == EventType.CustomEventOccurred ? new CustomEventInstance() : new Event();
      e.Type = type;
      e.SourceEntity = sourceEntity;
      return e;
    }

    public void RaiseEvent(Event e)
    {
    }
  }

  public class SdkException : Exception
  {
    public SdkException(string message) : base(message) { }
  }

  public class DateTimeRange
  {
    public DateTimeRange(DateTime startTime, DateTime endTime)
    {
      StartTime = startTime;
      EndTime = endTime;
    }

    public DateTime StartTime { get; }
    public DateTime EndTime { get; }
  }

  public class EntityUpdate
  {
    public EntityUpdate(Guid entityGuid, EntityType entityType)
    {
      EntityGuid = entityGuid;
      EntityType = entityType;
    }

    public Guid EntityGuid { get; }
    public EntityType EntityType { get; }
  }

  public class EntitiesAddedEventArgs : EventArgs
  {
    public EntitiesAddedEventArgs(IEnumerable<EntityUpdate> entities) { Entities = entities; }
    public IEnumerable<EntityUpdate> Entities { get; }
  }

  public class EntitiesRemovedEventArgs : EventArgs
  {
    public EntitiesRemovedEventArgs(IEnumerable<EntityUpdate> entities) { Entities = entities; }
    public IEnumerable<EntityUpdate> Entities { get; }
  }

  public class LoggedOnEventArgs : EventArgs { }

  public class LoggedOffEventArgs : EventArgs { }

  public class ActionReceivedEventArgs : EventArgs
  {
    public ActionReceivedEventArgs(ActionBase action) { Action = action; }
    public ActionBase Action { get; }
    public ActionType ActionType => Action.Type;
  }

  public class FieldsChangedEventArgs : EventArgs
  {
    public FieldsChangedEventArgs(bool isLocalUpdate) { IsLocalUpdate = isLocalUpdate; }
    public bool IsLocalUpdate { get; }
  }

  public class EventReceivedEventArgs : EventArgs
  {
    public EventReceivedEventArgs(Event e) { Event = e; }
    public Event Event { get; }
    public Guid SourceGuid => Event.SourceEntity;
    public EventType EventType => Event.Type;
  }
}
