/*
 * Maps a domain Issue onto the issue section of the webhook payload, including a summary of each
 * of its linked test results.
 */
using VELVERO.BrameLia.Server.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook
{
    internal class WebhookMessageIssue
    {
        public long IssueId { get; set; }
        public string Identifier { get; set; }
        public string Title { get; set; }
        public string Status { get; set; }
        public string Priority { get; set; }
        public string OwnedByUserId { get; set; }
        public string AssignedToUserId { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedByUserId { get; set; }
        public List<WebhookMessageIssueTestResult> TestResults { get; set; }

        public static Task<WebhookMessageIssue> BuildAsync(Issue issue)
        {
            // issue.TestResults must not be null. An empty collection produces an empty list here,
            // which, unlike in WebhookMessage, is kept rather than set to null.
            List<WebhookMessageIssueTestResult> testResults = issue.TestResults
                .Select(itr => WebhookMessageIssueTestResult.BuildAsync(itr).Result)
                .ToList();

            // Status and Priority are sent as upper-cased enum names, and the user fields are
            // copied as plain ids.
            var result = new WebhookMessageIssue
            {
                IssueId = issue.IssueId,
                Identifier = issue.Identifier,
                Title = issue.Title,
                Status = issue.Status.ToString().ToUpper(),
                Priority = issue.Priority.ToString().ToUpper(),
                OwnedByUserId = issue.OwnedByUserId,
                CreatedAt = issue.CreatedAt,
                CreatedByUserId = issue.CreatedByUserId,
                AssignedToUserId = issue.AssignedToUserId,
                TestResults = testResults
            };

            return Task.FromResult(result);
        }
    }
}
