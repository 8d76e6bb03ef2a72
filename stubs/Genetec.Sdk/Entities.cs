// Stand-in of the platform SDK, written from the project's calls: entities, with settable values a host fills in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Media;
using Genetec.Sdk.Actions;
using Genetec.Sdk.Actions.CustomAction;
using Genetec.Sdk.Entities.Collections;
using Genetec.Sdk.Entities.CustomEvents;
using Genetec.Sdk.Enumerations;

namespace Genetec.Sdk.Entities
{
  public abstract class Entity
  {
    private bool _isOnline = true;

    protected Entity(EntityType entityType)
    {
      EntityType = entityType;
    }

    public Guid Guid { get; set; } = Guid.NewGuid();
    public string Name { get; set; }
    public EntityType EntityType { get; }
    public EventToActionCollection EventToActions { get; } = new EventToActionCollection();

    /// <summary>Raises IsOnlineChanged when the value changes.</summary>
    public bool IsOnline
    {
      get { return _isOnline; }
      set
      {
        if (_isOnline == value) return;
        _isOnline = value;
        IsOnlineChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    public event EventHandler IsOnlineChanged;
    public event EventHandler<FieldsChangedEventArgs> FieldsChanged;

    protected void OnFieldsChanged()
    {
      FieldsChanged?.Invoke(this, new FieldsChangedEventArgs(false));
    }
  }

  public class Role : Entity
  {
    private string _specificConfiguration;

    public Role() : base(EntityType.Role) { }

    public Guid SubType { get; set; }

    /// <summary>Raises FieldsChanged when the text changes.</summary>
    public string SpecificConfiguration
    {
      get { return _specificConfiguration; }
      set
      {
        if (_specificConfiguration == value) return;
        _specificConfiguration = value;
        OnFieldsChanged();
      }
    }

    /// <summary>
    /// Both images are ignored in this stub, where the platform keeps them as the role's small and
    /// large images.
    /// </summary>
    public void SetImages(ImageSource small, ImageSource large)
    {
    }
  }

  public class Camera : Entity
  {
    public Camera() : base(EntityType.Camera) { }

    public Guid Unit { get; set; }
    public int? LogicalId { get; set; }
    public bool Online => IsOnline;
    /// <summary>Host side: false makes AudioTransmitter.Initialize throw NoAudioOnCameraException.</summary>
    public bool HasAudioOut { get; set; } = true;
    public List<MetadataStreamInfo> MetadataStreams { get; } = new List<MetadataStreamInfo>();
    public List<StreamUsage> StreamUsages { get; } = new List<StreamUsage>();
  }

  public class VideoUnit : Entity
  {
    public VideoUnit() : base(EntityType.VideoUnit) { }

    public string Manufacturer { get; set; }
    public string Model { get; set; }
    public string FirmwareVersion { get; set; }
    public PhysicalAddress MacAddress { get; set; }
    public IPAddress IPAddress { get; set; }
    public int CommandPort { get; set; } = 80;
    public bool SecureConnection { get; set; }
    public int SecureCommandPort { get; set; } = 443;
    public Entity ArchiverRole { get; set; }
    public List<Guid> Cameras { get; } = new List<Guid>();
    public List<Guid> HierarchicalChildren { get; } = new List<Guid>();
  }

  public class VideoStream : Entity
  {
    public VideoStream() : base(EntityType.VideoStream) { }

    public List<VideoCompression> VideoCompressions { get; } = new List<VideoCompression>();
  }

  public class AudioInputDevice : Entity
  {
    public AudioInputDevice() : base(EntityType.AudioInputDevice) { }

    public AudioSamplingRate SamplingRate { get; set; }
  }

  /// <summary>Keeps the custom action types in memory.</summary>
  public class SystemConfiguration : Entity
  {
    private readonly List<CustomActionTypeDescriptor> _descriptors = new List<CustomActionTypeDescriptor>();

    public static readonly Guid SystemConfigurationGuid = new Guid("5D0C2F4E-8B7A-4C31-9E2D-6A1F3B8C7D90");

    public SystemConfiguration() : base(EntityType.SystemConfiguration)
    {
      Guid = SystemConfigurationGuid;
    }

    public ICustomEventService CustomEventService { get; } = new CustomEventService();

    public IEnumerable<CustomActionTypeDescriptor> GetCustomActionTypeDescriptors()
    {
      lock (_descriptors) return _descriptors.ToList();
    }

    public void AddOrUpdateCustomActionType(CustomActionTypeDescriptor descriptor)
    {
      lock (_descriptors)
      {
        _descriptors.RemoveAll(d => d.Id == descriptor.Id);
        _descriptors.Add(descriptor);
      }
    }

    public void RemoveCustomActionType(Guid id)
    {
      lock (_descriptors) _descriptors.RemoveAll(d => d.Id == id);
    }
  }

  public class EventToAction
  {
    public EventToAction(EventType eventType, ActionBase action, int customEventId, string customCondition)
    {
      EventType = eventType;
      Action = action;
      CustomEventId = customEventId;
      CustomCondition = customCondition;
    }

    public EventType EventType { get; }
    public ActionBase Action { get; }
    public int CustomEventId { get; }
    public string CustomCondition { get; }
  }

  public class MetadataStreamInfo
  {
    public string Name { get; set; }
    public Guid StreamId { get; set; } = Guid.NewGuid();
    public bool IsGhost { get; set; }
    public Guid MediaType { get; set; }
  }

  public class StreamUsage
  {
    public StreamingType Usage { get; set; }
    public Guid Stream { get; set; }
  }

  public class VideoCompression
  {
    public int ResolutionX { get; set; }
    public int ResolutionY { get; set; }
  }
}

namespace Genetec.Sdk.Entities.Collections
{
  public class EventToActionCollection : IEnumerable<EventToAction>
  {
    private readonly List<EventToAction> _items = new List<EventToAction>();

    public void Add(EventType eventType, ActionBase action, int customEventId, string customCondition)
    {
      _items.Add(new EventToAction(eventType, action, customEventId, customCondition));
    }

    public void Remove(EventToAction item)
    {
      _items.Remove(item);
    }

    public IEnumerator<EventToAction> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}

namespace Genetec.Sdk.Entities.CustomEvents
{
  public class CustomEvent
  {
    public int Id { get; set; }
    public string Name { get; set; }
    public EntityType EntityType { get; set; }
  }

  public interface ICustomEventBuilder
  {
    ICustomEventBuilder SetEntityType(EntityType type);
    ICustomEventBuilder SetName(string name);
    CustomEvent Build();
  }

  public interface ICustomEventService
  {
    IEnumerable<CustomEvent> CustomEvents { get; }
    ICustomEventBuilder CreateCustomEventBuilder();
    Task AddAsync(CustomEvent customEvent);
  }

  internal class CustomEventService : ICustomEventService, ICustomEventBuilder
  {
    private readonly List<CustomEvent> _events = new List<CustomEvent>();
    private CustomEvent _building;

    public IEnumerable<CustomEvent> CustomEvents { get { lock (_events) return _events.ToList(); } }

    public ICustomEventBuilder CreateCustomEventBuilder()
    {
      _building = new CustomEvent();
      return this;
    }

    public ICustomEventBuilder SetEntityType(EntityType type) { _building.EntityType = type; return this; }
    public ICustomEventBuilder SetName(string name) { _building.Name = name; return this; }
    public CustomEvent Build() => _building;

    public Task AddAsync(CustomEvent customEvent)
    {
      lock (_events)
      {
        customEvent.Id = _events.Count + 1;
        _events.Add(customEvent);
      }
      return Task.CompletedTask;
    }
  }
}
