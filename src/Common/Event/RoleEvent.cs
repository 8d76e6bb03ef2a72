/*
 * Finds or creates a named custom event definition and raises an instance of it on a camera
 * through the engine's action manager, logging each step. test drives the sequence.
 * CreateOrGetCustomEvent must finish first so the definition has an Id. RaiseCustomEvent then
 * checks that the camera exists, builds the event, fills in fixed message text and raises it.
 * OnEventReceived matches the engine's event-handler signature and writes a log line for
 * connection, interface, warning, custom-event and manual-action events from the source entity.
 */
using System;
using System.Threading.Tasks;

using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Events;
using Genetec.Sdk;
using Genetec.Sdk.Entities.CustomEvents;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Devices;
using Genetec.Sdk.Devices;
using Genetec.Sdk.Media;
using Genetec.Sdk.Media.HttpClient.Resources;
using Genetec.Sdk.Entities.CustomData;

namespace SmartSearch.Plugin.Common.Event
{
    internal class RoleEvent
    {
        /// <summary>
        /// Created once, when the class is first used, through InitLogger.
        /// </summary>
        private static readonly Logger s_logger = InitLogger();

        private static Logger InitLogger()
        {
            Logger logger = Logger.CreateClassLogger(typeof(RoleEvent));

            StaticLogger.LogEnabled(logger);
            return logger;
        }
        private static void Info(string message)
        {
            // Logged through TraceWarning with an 'Info:' prefix, so these lines appear at warning
            // level; a null logger makes the call do nothing.
            s_logger?.TraceWarning("Info:" + message);
        }

        private IEngine _engine;

        public RoleEvent(IEngine engine)
        {
            _engine = engine;
        }

        private void OnEventReceived(object sender, EventReceivedEventArgs e)
        {
            Entity entity = _engine.GetEntity(e.SourceGuid);
            if (e.EventType == EventType.Connected)
            {
                Info(entity.Name + " connected.");
            }
            else if (e.EventType == EventType.Disconnected)
            {
                Info(entity.Name + " disconnected.");
            }
            else if (e.EventType == EventType.InterfaceOnline)
            {
                Info(entity.Name + " interface online.");
            }
            else if (e.EventType == EventType.InterfaceOffline)
            {
                Info(entity.Name + " interface offline.");
            }
            else if (e.EventType == EventType.Warning)
            {
                Info(entity.Name + " warning.");
            }
            else if (e.EventType == EventType.CustomEventOccurred)
            {
                // Only a CustomEventInstance exposes the id, name, message and hidden payload; any
                // other object with this event type gets a short line.
                if (e.Event is CustomEventInstance customEvent)
                {
                    Info(String.Format("entity:{0} CustomEvent. EventId:{1} EventName:{2} Message:{3}  ExtraHiddenPayload:{4}", entity?.Name, customEvent.Id.EventId, customEvent.EventName, customEvent.Message, customEvent.ExtraHiddenPayload));
                }
                else
                {
                    Info("entity:" + entity?.Name + " CustomEvent.");
                }
            }
            else if (e.EventType == EventType.ManualAction)
            {
                Info("entity:" + entity?.Name + " ManualAction.");
            }
        }

        public async Task test(Guid cameraGuid, string eventName)
        {
            var customEvent = await CreateOrGetCustomEvent(eventName);
            RaiseCustomEvent(customEvent, cameraGuid);
        }

        private async Task<CustomEvent> CreateOrGetCustomEvent(string eventName)
        {
            // Custom event definitions live on the SystemConfiguration entity, which is fetched by
            // its fixed guid; the direct cast throws if another entity type comes back.
            ICustomEventService customEventService = ((SystemConfiguration)_engine.GetEntity(SystemConfiguration.SystemConfigurationGuid)).CustomEventService;

            CustomEvent customEvent = null;
            // Linear scan with an exact, case-sensitive name match; if several definitions share
            // the name, the first one found is used.
            foreach (CustomEvent @event in customEventService.CustomEvents)
            {
                if (@event.Name == eventName)
                {
                    customEvent = @event;
                    break;
                }
            }


            if (customEvent == null)
            {
                Info("Creating new custom event with Name: " + eventName);

                ICustomEventBuilder customEventBuilder = customEventService.CreateCustomEventBuilder();
                customEvent = customEventBuilder.SetEntityType(EntityType.CustomEvent)
                    .SetName(eventName)
                    .Build();
                // Awaited so the definition is stored before test raises an instance that refers
                // to its Id.
                await customEventService.AddAsync(customEvent);
            }
            else
            {
                Info("Using existing custom event with Name: " + eventName);
            }

            return customEvent;
        }

        void RaiseCustomEvent(CustomEvent customEvent, Guid cameraGuid)
        {
            Info("Raising custom event");

            // An unknown camera guid ends the call after a log line, without raising an error.
            if (_engine.GetEntity(cameraGuid) == null)
            {
                Info(String.Format("Error: No entity found with GUID {0}", cameraGuid));
                return;
            }

            var action = _engine.ActionManager.BuildEvent(EventType.CustomEventOccurred, cameraGuid);

            // The result of BuildEvent is cast directly, so this throws if the action manager
            // returns a type other than CustomEventInstance.
            CustomEventInstance customEventInstanceRequest = (CustomEventInstance)action;
            customEventInstanceRequest.Id = new CustomEventId(customEvent.Id);

            // The message and hidden payload are fixed strings, the same for every event name and
            // camera.
            string payload = "Custom event extra payload";
            string data = "[ IsAlarm: (false), PlateNumber: (abc123), AdrPlate: (adr123) ]";
            customEventInstanceRequest.Message = String.Format("Data:{0}", data);
            customEventInstanceRequest.ExtraHiddenPayload = payload;

            _engine.ActionManager.RaiseEvent(customEventInstanceRequest);

            Info(String.Format("Raise a CustomEvent camera entityId:{0}", cameraGuid));
        }
    }
}
