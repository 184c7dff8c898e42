/*
 * Wraps one issue for alert scripts and reads every value from it on each access.
 * IssueScriptGlobals objects come from AlertScriptGlobals.Issues and Issue, which pass the shared
 * event context along. User members turn each referenced user into a fresh UserScriptGlobals copy.
 */
using VELVERO.BrameLia.Server.Domain;
using System;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Globals
{
    public class IssueScriptGlobals
    {
        private readonly EventContext eventContext;
        private readonly Issue issue;

        public IssueScriptGlobals(EventContext eventContext, Issue issue)
        {
            this.eventContext = eventContext;
            this.issue = issue;
        }

        public long IssueId => issue.IssueId;

        public string Identifier => issue.Identifier;

        public string Title => issue.Title;

        public string Description => issue.Description;

        /// <summary>
        /// Status and Priority are the upper-cased ToString of the issue's values, so a value whose
        /// name is Open reads OPEN.
        /// </summary>
        public string Status => issue.Status.ToString().ToUpper();

        public string Priority => issue.Priority.ToString().ToUpper();

        /// <summary>
        /// Each read builds a new copy of the user, so changing the returned object does not touch
        /// the issue; a missing user gives null.
        /// </summary>
        public UserScriptGlobals OwnedBy
        {
            get
            {
                if (issue.OwnedByUser == null)
                    return null;

                return new UserScriptGlobals(issue.OwnedByUser);
            }
        }

        public UserScriptGlobals CreatedByUser
        {
            get
            {
                if (issue.CreatedByUser == null)
                    return null;

                return new UserScriptGlobals(issue.CreatedByUser);
            }
        }

        public UserScriptGlobals AssignedToUser
        {
            get
            {
                if (issue.AssignedToUser == null)
                    return null;

                return new UserScriptGlobals(issue.AssignedToUser);
            }
        }

        public UserScriptGlobals DeletedByUser
        {
            get
            {
                if (issue.DeletedByUser == null)
                    return null;

                return new UserScriptGlobals(issue.DeletedByUser);
            }
        }
    }
}
