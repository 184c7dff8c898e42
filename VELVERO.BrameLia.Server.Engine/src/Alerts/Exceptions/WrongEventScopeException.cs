/*
 * Exception that AlertScriptGlobals throws when a member is read outside the allowed event scopes,
 * keeping the actual scope and the allowed ones for the message and for callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Exceptions
{
    public class WrongEventScopeException : Exception
    {
        /// <summary>
        /// When the context has no scope at all, AlertScriptGlobals passes NA as the current scope,
        /// because GetValueOrDefault gives zero, which is NA.
        /// </summary>
        public WrongEventScopeException(EventScopes currentEventScope, params EventScopes[] expectedEventScopes) : base(createMessage(currentEventScope, expectedEventScopes.ToList()))
        {
            CurrentEventScope = currentEventScope;
            ExpectedEventScopes = expectedEventScopes.ToList();
        }

        public EventScopes CurrentEventScope { get; set; }

        public List<EventScopes> ExpectedEventScopes { get; set; }

        private static string createMessage(EventScopes currentEventScope, List<EventScopes> expectedEventScopes)
        {
            var expectedEventScopesStr = string.Join(", ", expectedEventScopes);

            return $"You are in the wrong EventScope! Your current EventScope is {currentEventScope}. Expected EventScope(s) is/are {expectedEventScopesStr}.";
        }
    }
}
