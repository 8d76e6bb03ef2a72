// Stand-in of the platform SDK, written from the project's calls: report queries, run in-process over the engine's entities and recordings.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Genetec.Sdk.Entities;

namespace Genetec.Sdk.Queries
{
  /// <summary>
  /// A query over the engine. Query() builds its table; BeginQuery/EndQuery run the same on the
  /// thread pool and call the callback when done.
  /// </summary>
  public class ReportQuery
  {
    protected readonly Engine Engine;

    internal ReportQuery(Engine engine, ReportType reportType)
    {
      Engine = engine;
      ReportType = reportType;
    }

    public Guid QueryId { get; set; } = Guid.NewGuid();
    public ReportType ReportType { get; }
    public int MaximumResultCount { get; set; }
    public List<EntityType> EntityTypeFilter { get; } = new List<EntityType>();
    public EntityFilter EntityFilter { get; } = new EntityFilter();

    public QueryCompletedEventArgs Query()
    {
      return new QueryCompletedEventArgs(BuildData());
    }

    public IAsyncResult BeginQuery(AsyncCallback callback, object state)
    {
      var tcs = new TaskCompletionSource<QueryCompletedEventArgs>(state);
      Task.Run(() =>
      {
        try { tcs.SetResult(Query()); }
        catch (Exception e) { tcs.SetException(e); }
        callback?.Invoke(tcs.Task);
      });
      return tcs.Task;
    }

    public QueryCompletedEventArgs EndQuery(IAsyncResult asyncResult)
    {
      return ((Task<QueryCompletedEventArgs>)asyncResult).GetAwaiter().GetResult();
    }

    /// <summary>One row per entity of the filtered types (and ids, when given): its Guid and whether it is online.</summary>
    protected virtual DataTable BuildData()
    {
      var table = new DataTable();
      table.Columns.Add("Guid", typeof(Guid));
      table.Columns.Add("Online", typeof(bool));
      foreach (var type in EntityTypeFilter)
      {
        foreach (var entity in Engine.GetEntities(type))
        {
          if (EntityFilter.Count == 0 || EntityFilter.Contains(entity.Guid))
            table.Rows.Add(entity.Guid, entity.IsOnline);
        }
      }
      return table;
    }
  }

  public class EntityFilter : List<Guid>
  {
    public void Add(IEnumerable<Guid> ids) => AddRange(ids);
  }

  public class EntityConfigurationQuery : ReportQuery
  {
    internal EntityConfigurationQuery(Engine engine) : base(engine, ReportType.EntityConfiguration) { }
  }

  public class CameraConfigurationQuery : ReportQuery
  {
    internal CameraConfigurationQuery(Engine engine) : base(engine, ReportType.CameraConfiguration) { }

    public List<Guid> Cameras { get; } = new List<Guid>();

    /// <summary>One row per requested camera the engine knows: its Guid, name and unit.</summary>
    protected override DataTable BuildData()
    {
      var table = new DataTable();
      table.Columns.Add("Guid", typeof(Guid));
      table.Columns.Add("Name", typeof(string));
      table.Columns.Add("Unit", typeof(Guid));
      foreach (var id in Cameras)
      {
        if (Engine.GetEntity(id) is Camera camera)
          table.Rows.Add(camera.Guid, camera.Name, camera.Unit);
      }
      return table;
    }
  }

  /// <summary>
  /// A custom report query: the report id, the cameras and time range chosen in the report page
  /// and the page filter's text. A host builds one and hands it to ReportManager.SendQuery.
  /// </summary>
  public class CustomQuery : ReportQuery
  {
    internal CustomQuery(Engine engine) : base(engine, ReportType.Custom) { }

    public Guid CustomReportId { get; set; }
    public List<Guid> QueryEntities { get; } = new List<Guid>();
    public DateTimeRange TimeRange { get; set; }
    public string FilterData { get; set; }
  }

  public class QueryCompletedEventArgs : EventArgs
  {
    public QueryCompletedEventArgs(DataTable data) { Data = data; }
    public DataTable Data { get; }
  }

  public class ReportQueryResults
  {
    public ReportQueryResults(ReportQueryType type) { Type = type; }

    public ReportQueryType Type { get; }
    public object Results { get; set; }
    public Guid QuerySource { get; set; }
    public Guid ResultSource { get; set; }
    public bool Succeeded { get; set; }
    public bool WaitForCompletion { get; set; }
  }
}

namespace Genetec.Sdk.Queries.Video
{
  /// <summary>Finds, per requested range, the latest frame a host recorded for the camera inside the range; none outside it.</summary>
  public class VideoThumbnailQuery : ReportQuery
  {
    private readonly List<(Guid Camera, DateTime Start, DateTime End, int Count, int Width)> _ranges = new List<(Guid, DateTime, DateTime, int, int)>();

    internal VideoThumbnailQuery(Engine engine) : base(engine, ReportType.VideoThumbnail) { }

    public void AddTimestampRange(Guid camera, DateTime start, DateTime end, int count, int width)
    {
      _ranges.Add((camera, start, end, count, width));
    }

    protected override DataTable BuildData()
    {
      var table = new DataTable();
      table.Columns.Add("Camera", typeof(Guid));
      table.Columns.Add("Timestamp", typeof(DateTime));
      table.Columns.Add("LatestFrame", typeof(DateTime));
      table.Columns.Add("Thumbnail", typeof(byte[]));
      foreach (var range in _ranges)
      {
        var frames = Engine.GetThumbnails(range.Camera).Where(f => f.Timestamp >= range.Start && f.Timestamp <= range.End).ToList();
        if (frames.Count == 0) continue;
        var frame = frames.Last();
        table.Rows.Add(range.Camera, frame.Timestamp, frame.Timestamp, frame.Jpeg);
      }
      return table;
    }
  }
}
