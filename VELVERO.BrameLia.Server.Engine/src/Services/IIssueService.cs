/*
 * Declares issue handling: processing issue handling for a test result, which returns a list of
 * issues; paged listing with many filters; fetching by id; and updating one issue field or several
 * at once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Security;

namespace VELVERO.BrameLia.Server.Engine.Services
{
    public interface IIssueService
    {
        Task<List<Issue>> ProcessIssueHandlingAsync(TestResult testResult, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Paging defaults to skip zero and take ten, the same as in the parameter list manager.
        /// </summary>
        Task<PagedItemsResult<Issue>> GetIssuesOfListAsync(string listId, string identifier, string title, List<long> issueIds, List<IssueStatus> status, List<IssuePriority> priorities, List<string> createdBy, List<string> ownedBy, List<string> assignedTo, string sortBy, long skip = 0, long take = 10);
        /// <summary>
        /// Takes a params array of ids, so one issue or many can be requested in a single call.
        /// </summary>
        Task<List<Issue>> GetIssuesAsync(params long[] issueId);
        Task<Issue> GetIssueAsync(long issueId);
        /// <summary>
        /// historyItemGroup is optional and defaults to null, both here and in each setter below.
        /// </summary>
        Task<Issue> UpdateIssueAsync(long issueId, string title, string description, string assignedToUserId, string ownedByUserId, IssueStatus status, IssuePriority priority, Guid? historyItemGroup = default(Guid?));
        Task<Issue> AssignIssueToUserAsync(long issueId, string assignedToUserId, Guid? historyItemGroup = default(Guid?));
        Task<Issue> SetIssueOwnerAsync(long issueId, string ownedByUserId, Guid? historyItemGroup = default(Guid?));
        Task<Issue> SetIssueStatusAsync(long issueId, IssueStatus status, Guid? historyItemGroup = default(Guid?));
        Task<Issue> SetIssuePriorityAsync(long issueId, IssuePriority priority, Guid? historyItemGroup = default(Guid?));
        Task<Issue> SetIssueTitleAsync(long issueId, string title, Guid? historyItemGroup = default(Guid?));
    }
}
