/*
 * Exception that AlertScriptGlobals throws when a script reads a member the current event does not
 * allow; it keeps the actual event and the allowed events and joins them into the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Exceptions
{
    public class WrongEventException : Exception
    {
        public WrongEventException(Events currentEvent, params Events[] expectedEvents) : base(createMessage(currentEvent, expectedEvents.ToList()))
        {
            CurrentEvent = currentEvent;
            ExpectedEvents = expectedEvents.ToList();
        }

        public Events CurrentEvent { get; set; }

        public List<Events> ExpectedEvents { get; set; }

        private static string createMessage(Events currentEvent, List<Events> expectedEvents)
        {
            // Enum values are joined by name, so two expected events read as ExecutionStarted,
            // ExecutionFinished.
            var expectedEventsStr = string.Join(", ", expectedEvents);

            return $"You are in the wrong Event! Your current Event is {currentEvent}. Expected Event(s) is/are {expectedEventsStr}.";
        }
    }
}
