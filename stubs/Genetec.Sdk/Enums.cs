// Stand-in of the platform SDK, written from the project's calls: the enumerations it names.
namespace Genetec.Sdk
{
  public enum ActionType { None, CustomAction }

  public enum ActionUsage { None = 0 }

  public enum ApplicationType { None, Config, Admin, Monitoring }

  public enum BackgroundProcessResult { Success, Failure }

  public enum EntityType { None, Role, Camera, VideoUnit, VideoStream, AudioInputDevice, SystemConfiguration, CustomEvent }

  public enum EventType
  {
    None, Connected, Disconnected, InterfaceOnline, InterfaceOffline, Warning, CustomEventOccurred, ManualAction
  }

  public enum PrivilegeType { Group, Page, Function }

  public enum ReportError { NoError, QueryResultTooLarge }

  public enum ReportQueryType { Custom, CustomReportQuery }

  public enum ReportType { Custom, EntityConfiguration, VideoThumbnail, CameraConfiguration, Status }

  public enum Severity { None, Warning }

  public enum StreamingType { LiveStreaming }

  public enum VideoMode { Live, Playback }
}

namespace Genetec.Sdk.Enumerations
{
  public enum AudioSamplingRate { Hertz8000, Hertz11025, Hertz16000, Hertz22050, Hertz24000, Hertz32000, Hertz44100, Hertz48000 }
}
