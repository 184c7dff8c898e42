/*
 * Exception that AlertScriptGlobals throws when a script reads a member outside the allowed event
 * group; it keeps the actual group and the allowed groups and builds the message from both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Exceptions
{
    public class WrongEventGroupException : Exception
    {
        /// <summary>
        /// The params array is turned into a new list twice, once for the message and once for the
        /// property; an empty array gives an empty expected list and a message ending in an empty
        /// list.
        /// </summary>
        public WrongEventGroupException(EventGroups currentEventGroup, params EventGroups[] expectedEventGroups) : base(createMessage(currentEventGroup, expectedEventGroups.ToList()))
        {
            CurrentEventGroup = currentEventGroup;
            ExpectedEventsGroups = expectedEventGroups.ToList();
        }

        public EventGroups CurrentEventGroup { get; set; }

        public List<EventGroups> ExpectedEventsGroups { get; set; }

        private static string createMessage(EventGroups currentEventGroup, List<EventGroups> expectedEventGroups)
        {
            var expectedEventGroupsStr = string.Join(", ", expectedEventGroups);

            return $"You are in the wrong EventGroup! Your current EventGroup is {currentEventGroup}. Expected EventGroup(s) is/are {expectedEventGroupsStr}.";
        }
    }
}
