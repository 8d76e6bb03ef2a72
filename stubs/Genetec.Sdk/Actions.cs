// Stand-in of the platform SDK, written from the project's calls: actions, events and the report query event arguments.
using System;
using System.Windows.Media;
using Genetec.Sdk.Events;
using Genetec.Sdk.Queries;

namespace Genetec.Sdk.Actions
{
  public class ActionBase
  {
    public ActionType Type { get; set; }
    public string ActionName { get; set; }
    public Event SourceEvent { get; set; }
  }
}

namespace Genetec.Sdk.Actions.CustomAction
{
  public class CustomAction : ActionBase
  {
    public CustomAction()
    {
      Type = ActionType.CustomAction;
    }

    public Guid CustomActionType { get; set; }
    public string Payload { get; set; }
    public Guid Recipient { get; set; }
  }

  public class CustomActionTypeDescriptor
  {
    private object _icon;

    public CustomActionTypeDescriptor(Guid id, string name)
    {
      Id = id;
      Name = name;
    }

    public Guid Id { get; }
    public string Name { get; }
    public string Description { get; set; }
    public ActionUsage SupportedActionUsage { get; set; }
    public bool HandleByServer { get; set; }

    // Kept as object so the type loads where the WPF assemblies are missing.
    public ImageSource Icon
    {
      get { return (ImageSource)_icon; }
      set { _icon = value; }
    }
  }
}

namespace Genetec.Sdk.Events
{
  public class Event
  {
    public EventType Type { get; set; }
    public Guid SourceEntity { get; set; }
    public string EventName { get; set; }
  }

  public class CustomEventId
  {
    public CustomEventId(int eventId) { EventId = eventId; }
    public int EventId { get; }
  }

  public class CustomEventInstance : Event
  {
    public CustomEventId Id { get; set; }
    public string Message { get; set; }
    public string ExtraHiddenPayload { get; set; }
  }
}

namespace Genetec.Sdk.EventsArgs
{
  public class ReportQueryReceivedEventArgs : EventArgs
  {
    public ReportQueryReceivedEventArgs(ReportQuery query, int messageId, Guid querySource)
    {
      Query = query;
      MessageId = messageId;
      QuerySource = querySource;
    }

    public ReportQuery Query { get; }
    public int MessageId { get; }
    public Guid QuerySource { get; }
  }

  public class ReportQueryCancelledEventArgs : EventArgs
  {
    public ReportQueryCancelledEventArgs(Guid queryId, int messageId)
    {
      QueryId = queryId;
      MessageId = messageId;
    }

    public Guid QueryId { get; }
    public int MessageId { get; }
  }
}
