// Stand-in of the platform SDK, written from the project's calls: audio to a camera, overlays and recorded media.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Genetec.Sdk.Entities;

namespace Genetec.Sdk.Media
{
  /// <summary>
  /// Takes the PCM a caller queues for a camera and counts it; the engine lists every transmitter
  /// it initialized.
  /// </summary>
  public class AudioTransmitter : IDisposable
  {
    private long _bytesQueued;

    public Guid Camera { get; private set; }
    public long BytesQueued => Interlocked.Read(ref _bytesQueued);
    public int IdealPayloadSize { get; set; } = 1000;

    public event UnhandledExceptionEventHandler UnhandledException;

    /// <summary>Throws NoAudioOnCameraException unless the id is a camera with audio out.</summary>
    public void Initialize(IEngine engine, Guid camera)
    {
      if (!(engine.GetEntity(camera) is Camera cam) || !cam.HasAudioOut)
        throw new NoAudioOnCameraException($"Camera {camera} has no audio output");
      Camera = camera;
      (engine as Engine)?.AddAudioTransmitter(this);
    }

    public Task StartTransmitting()
    {
      return Task.CompletedTask;
    }

    public void QueueBuffer(byte[] buffer, int offset, int count)
    {
      // Only the count is added to a running total, and the buffer is never read. The platform's
      // transmitter sends the queued PCM to the camera's audio output.
      Interlocked.Add(ref _bytesQueued, count);
    }

    public void StopTransmitting()
    {
    }

    public void Dispose()
    {
    }
  }

  public class NoAudioOnCameraException : Exception
  {
    public NoAudioOnCameraException(string message) : base(message) { }
  }
}

namespace Genetec.Sdk.Media.Overlay
{
  /// <summary>
  /// Keeps one overlay per camera and name; getting one adds a metadata stream of that name to
  /// the camera, removing it takes the stream away.
  /// </summary>
  public static class OverlayFactory
  {
    private static readonly Dictionary<(Guid, string), Overlay> _overlays = new Dictionary<(Guid, string), Overlay>();

    public static void Initialize(IEngine engine)
    {
    }

    public static Overlay Get(Camera camera, string name)
    {
      lock (_overlays)
      {
        if (!_overlays.TryGetValue((camera.Guid, name), out var overlay))
        {
          overlay = new Overlay(camera.Guid, name);
          _overlays[(camera.Guid, name)] = overlay;
        }
        lock (camera.MetadataStreams)
        {
          if (!camera.MetadataStreams.Any(s => s.Name == name))
            camera.MetadataStreams.Add(new MetadataStreamInfo { Name = name });
        }
        return overlay;
      }
    }

    public static void Remove(Camera camera, string name, bool b)
    {
      lock (_overlays) _overlays.Remove((camera.Guid, name));
      lock (camera.MetadataStreams) camera.MetadataStreams.RemoveAll(s => s.Name == name);
    }

    /// <summary>Host side: the overlays kept for a camera, to look at what was drawn.</summary>
    public static List<Overlay> Of(Guid camera)
    {
      lock (_overlays) return _overlays.Where(o => o.Key.Item1 == camera).Select(o => o.Value).ToList();
    }

    internal static void Forget(Overlay overlay)
    {
      lock (_overlays)
      {
        if (_overlays.TryGetValue((overlay.Camera, overlay.Name), out var current) && current == overlay)
          _overlays.Remove((overlay.Camera, overlay.Name));
      }
    }
  }

  public class Overlay : IDisposable
  {
    internal Overlay(Guid camera, string name)
    {
      Camera = camera;
      Name = name;
    }

    public Guid Camera { get; }
    public string Name { get; }
    public double DrawingSurfaceWidth { get; private set; }
    public double DrawingSurfaceHeight { get; private set; }
    public bool IsReadyForUpdate { get; private set; } = true;
    public List<Layer> Layers { get; } = new List<Layer>();

    public void Initialize(double height, double width)
    {
      DrawingSurfaceHeight = height;
      DrawingSurfaceWidth = width;
    }

    public Layer CreateLayer(Guid id, string name)
    {
      lock (Layers)
      {
        var layer = Layers.FirstOrDefault(l => l.Id == id);
        if (layer == null)
        {
          layer = new Layer(id, name);
          Layers.Add(layer);
        }
        return layer;
      }
    }

    public void Dispose()
    {
      IsReadyForUpdate = false;
      OverlayFactory.Forget(this);
    }
  }

  /// <summary>Keeps what was drawn on it until Clear.</summary>
  public class Layer
  {
    internal Layer(Guid id, string name)
    {
      Id = id;
      Name = name;
    }

    public Guid Id { get; }
    public string Name { get; }
    public bool IsDisplayedByDefault { get; set; }
    public bool IsRecorderInitialized => true;
    public bool IsReady { get; private set; }
    public int UpdateCount { get; private set; }
    public List<(Point From, Point To)> Lines { get; } = new List<(Point, Point)>();
    public List<Rect> Images { get; } = new List<Rect>();
    public List<(string Text, double X, double Y)> Texts { get; } = new List<(string, double, double)>();

    /// <summary>
    /// The pen is ignored and only the two end points are kept, so a test can see where a line went
    /// but not its colour or thickness. The platform layer strokes the line with the pen on the
    /// video.
    /// </summary>
    public void DrawLine(Pen pen, Point from, Point to)
    {
      Lines.Add((from, to));
      IsReady = false;
    }

    public void DrawImage(ImageSource image, double x, double y, double width, double height)
    {
      Images.Add(new Rect(x, y, width, height));
      IsReady = false;
    }

    /// <summary>
    /// The typeface, size and color arguments are ignored and only the text and its position are
    /// kept. The platform layer renders the text with them on the video.
    /// </summary>
    public void DrawText(string text, string typeface, double size, string color, double x, double y)
    {
      Texts.Add((text, x, y));
      IsReady = false;
    }

    public void Clear()
    {
      Lines.Clear();
      Images.Clear();
      Texts.Clear();
      IsReady = false;
    }

    public void Update()
    {
      UpdateCount++;
      IsReady = true;
    }
  }
}

namespace Genetec.Sdk.Media.Reader
{
  /// <summary>
  /// Gives the time a host recorded a frame (thumbnail) of the camera's video as a sequence.
  /// </summary>
  public class PlaybackSequenceQuerier
  {
    private readonly Engine _engine;
    private readonly Guid _camera;

    private PlaybackSequenceQuerier(IEngine engine, Guid camera)
    {
      _engine = (Engine)engine;
      _camera = camera;
    }

    public static PlaybackSequenceQuerier CreateVideoQuerier(IEngine engine, Guid camera)
    {
      return new PlaybackSequenceQuerier(engine, camera);
    }

    public Task<IList<PlaybackSequence>> QuerySequencesAsync(DateTimeRange range, CancellationToken token)
    {
      IList<PlaybackSequence> sequences = _engine.GetThumbnails(_camera).Select(f => f.Timestamp)
        .Where(t => t >= range.StartTime && t <= range.EndTime)
        .Select(t => new PlaybackSequence(new DateTimeRange(t, t)))
        .ToList();
      return Task.FromResult(sequences);
    }
  }

  public class PlaybackSequence
  {
    public PlaybackSequence(DateTimeRange range) { Range = range; }
    public DateTimeRange Range { get; }
  }

  /// <summary>
  /// Reads the frames a host recorded into one metadata stream of a camera: from the seek time
  /// on, oldest first, then null.
  /// </summary>
  public class PlaybackStreamReader
  {
    private readonly Engine _engine;
    private readonly Guid _stream;
    private Queue<(DateTime Timestamp, string Xml)> _frames;

    private PlaybackStreamReader(IEngine engine, Guid stream)
    {
      _engine = (Engine)engine;
      _stream = stream;
    }

    public static PlaybackStreamReader CreateReader(IEngine engine, Guid camera, Guid streamId)
    {
      return new PlaybackStreamReader(engine, streamId);
    }

    public Task ConnectAsync(CancellationToken token)
    {
      return SeekAsync(DateTime.MinValue, token);
    }

    public Task SeekAsync(DateTime time, CancellationToken token)
    {
      _frames = new Queue<(DateTime, string)>(_engine.GetMetadata(_stream).Where(f => f.Timestamp >= time));
      return Task.CompletedTask;
    }

    public Task<RawDataContent> ReadAsync(CancellationToken token)
    {
      token.ThrowIfCancellationRequested();
      if (_frames == null || _frames.Count == 0)
        return Task.FromResult<RawDataContent>(null);
      var frame = _frames.Dequeue();
      return Task.FromResult(new RawDataContent(frame.Timestamp, new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(frame.Xml))));
    }

    public Task DisposeAsync()
    {
      _frames = null;
      return Task.CompletedTask;
    }
  }

  /// <summary>One frame read from a stream: here the bytes of an ONVIF metadata frame.</summary>
  public class RawDataContent : IDisposable
  {
    internal RawDataContent(DateTime frameTime, ArraySegment<byte> data)
    {
      FrameTime = frameTime;
      Data = data;
    }

    public DateTime FrameTime { get; }
    public ArraySegment<byte> Data { get; }

    public void Dispose()
    {
    }
  }
}
