/*
 * Turns test results into tracked issues and serves reads and edits of those issues, all gated by
 * the issue-tracking license feature and by the manage-all and manage-own action claims.
 * ProcessIssueHandlingAsync picks a mode from the test's IssueProcessing setting. Each mode builds
 * an identifier, finds or creates the Issue through the EF context and attaches the test result
 * with a history item. For new issues it then sets the owner and assignee through the public
 * setters. The setters and UpdateIssueAsync share one pattern: check the license, load the
 * complete issue, check permissions when an identity is present (otherwise the system user acts),
 * add a history item per changed field, save, reload and publish IssuesModified. History items
 * written in one operation share an ItemGroup Guid, so they can be read as one event.
 */
using VELVERO.BrameLia.Common;
using VELVERO.BrameLia.Common.Constants;
using VELVERO.BrameLia.Common.Messaging;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Messages;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Security;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Services {
/// <summary>
/// Every method reads and writes through the single injected domainContext and keeps nothing
/// between calls. Steps that run in one call, such as creating an issue and then setting its owner
/// through SetIssueOwnerAsync, therefore work on the same tracked entities.
/// </summary>
public class IssueService : IIssueService {

    #region " Dependencies "

    private readonly ILogger logger;
    /// <summary>
    /// EF Core context for issues, links and history items. Each SaveChangesAsync commits
    /// everything tracked so far, so a save in one step also writes entries added but not yet saved
    /// by an earlier step.
    /// </summary>
    private readonly Domain.DomainContext domainContext;
    private readonly ISecurityService securityService;
    private readonly ILicensingContext licensingContext;
    /// <summary>
    /// Publishes IssuesCreated and IssuesModified with lists of IssueIds, only after the matching
    /// database work has been saved.
    /// </summary>
    private readonly IMessenger messenger;

    #endregion

    #region " Construction "

    public IssueService(
        ILogger logger,
        Domain.DomainContext domainContext,
        ISecurityService securityService,
        ILicensingContext licensingContext,
        IMessenger messenger) {
        this.logger = logger;
        this.domainContext = domainContext;
        this.securityService = securityService;
        this.licensingContext = licensingContext;
        this.messenger = messenger;
    }

    #endregion

    #region " Methods of IIssueService "

    /// <summary>
    /// Entry point for the issue handling of one finished test result. It never throws: failures
    /// are logged, and the issues found or created up to the handler's return are handed back.
    /// </summary>
    public async Task<List<Issue>> ProcessIssueHandlingAsync(TestResult testResult, CancellationToken cancellationToken) {
        var issues = new List<Issue>();

        try {
            // The mode and the default issue titles read testResult.Test, so the test is looked up
            // by TestId when the result arrives without it.
            if (testResult.Test == null) {
                testResult.Test = await domainContext.Tests.FirstOrDefaultAsync(t => t.TestId.Equals(testResult.TestId));
            }

            var mode = testResult.Test.IssueProcessing;
            // checkLicense(false) returns false instead of throwing NotLicensedException. An
            // unlicensed test whose mode isn't Disabled gets a warning and an empty list. A
            // Disabled test skips the warning and reaches the switch, which only logs.
            if (!checkLicense(false) && mode != IssueProcessingMode.Disabled) {
                logger.Warning("Issue-Tracking was requested by the tests IssueProcessing-attribute, but the IssueTracking-feature was not licensed. Therefore, Issue-Tracking will not be performed!");
                return new List<Issue>();
            }

            // A mode value not among the four cases falls through and leaves the list empty.
            switch (mode) {
            case IssueProcessingMode.Test:
                issues = await processIssueHandlingByTestAsync(testResult, cancellationToken);
                break;
            case IssueProcessingMode.QualityDefect:
                issues = await processIssueHandlingByDefectAsync(testResult, cancellationToken);
                break;
            case IssueProcessingMode.TestRule:
                issues = await processIssueHandlingByTestRuleAsync(testResult, cancellationToken);
                break;
            case IssueProcessingMode.Disabled:
                logger.Verbose("Issue-handling is set to disabled on test {TestId}.", testResult.TestId);
                break;
            }
        } catch (Exception ex) {
            // Any exception from the test lookup or a mode handler lands here. issues is assigned
            // only after a handler returns, so in that case the caller receives the empty list
            // created at the start.
            logger.Error(ex, "An exception occured while processing issue-handling of test-result {TestResultId}.", testResult.TestResultId);
        }

        return issues;
    }

    /// <summary>
    /// TEST mode keeps one issue per test, or per explicit identifier parameter, whatever defects
    /// the result carries. An existing issue only gains another attached result, while a missing
    /// one is created first.
    /// </summary>
    private async Task<List<Issue>> processIssueHandlingByTestAsync(TestResult testResult, CancellationToken cancellationToken) {
        logger.Information("Processing issue-handling in TEST-Mode for test-result {TestResultId}.", testResult.TestResultId);

        var issues = new List<Issue>();
        var newIssues = new List<Issue>();
        var modifiedIssues = new List<Issue>();

        // One Guid shared by the CREATE and ATTACH_TESTRESULT items of this run and, through the
        // setters, by SET_OWNER and ASSIGN, so the whole run shows up as one group in the issue's
        // history.
        var historyItemGroup = Guid.NewGuid();

        // Example: TestId 42 gives "test-42". A non-blank ISSUE_IDENTIFIER parameter replaces it,
        // so several tests that pass the same value share one issue.
        var identifier = $"test-{testResult.TestId}";
        if (testResult.ParameterValues.FirstOrDefault(pv => pv.Name.Equals(InternalParameters.ISSUE_IDENTIFIER))?.ValueString is string paramValueIdentifier
            && !string.IsNullOrWhiteSpace(paramValueIdentifier)) {
            identifier = paramValueIdentifier;
        }
        logger.Verbose("Identifier {Identifier} evaluated for test-result {TestResultId}.", identifier, testResult.TestResultId);

        // check if an issue for the identifier already exists
        var issue = await domainContext.Issues.FirstOrDefaultAsync(f => f.Identifier.Equals(identifier));
        // A successful result creates nothing when no issue exists yet. A successful result with
        // an existing issue falls through and is still attached, so passing runs are recorded on
        // an open issue. Any status other than Success leads to creation.
        if (issue == null && testResult.StatusId == (int)TestResultStatusEnum.Success) {
            logger.Verbose("The test-result {TestResultId} was successful and there's no existing issue for the identifier {Identifier}. No need to create an issue.", testResult.TestResultId, identifier);
            return issues;
        }

        var isNew = false;

        if (issue == null) {
            // create a new issue
            try {
                isNew = true;
                // evaluate defect title
                var defect_title = $"Testcase '{testResult.Test.Name}' failed";
                if (testResult.ParameterValues.FirstOrDefault(pv => pv.Name.Equals(InternalParameters.ISSUE_TITLE))?.ValueString is string paramValueTitle
                    && !string.IsNullOrWhiteSpace(paramValueTitle)) {
                    defect_title = paramValueTitle;
                }

                // evaluate defect description
                var defect_description = "";
                if (testResult.ParameterValues.FirstOrDefault(pv => pv.Name.Equals(InternalParameters.ISSUE_DESCRIPTION))?.ValueString is string paramValueDescription
                    && !string.IsNullOrWhiteSpace(paramValueDescription)) {
                    defect_description = paramValueDescription;
                }

                // create and save the new issue
                issue = new Issue() {
                    Identifier = identifier,
                    CreatedAt = DateTime.UtcNow,
                    CreatedByUserId = Common.Constants.Common.SystemUserId,
                    Status = IssueStatus.Open,
                    Title = defect_title,
                    Description = defect_description
                };
                // The CREATE item is added through the new issue's navigation collection, so
                // AddAsync and the following save write it together with the issue.
                issue.HistoryItems.Add(new IssueHistoryItem() {
                    Action = "CREATE",
                    ItemGroup = historyItemGroup,
                    CreatedAt = DateTime.UtcNow,
                    CreatedByUserId = Common.Constants.Common.SystemUserId
                });
                await domainContext.AddAsync(issue);
                // The issue is saved before the attach step, which reads issue.IssueId for the
                // link and the log lines.
                await domainContext.SaveChangesAsync();
                newIssues.Add(issue);
                logger.Information("A new issue {IssueId} (Identifier={Identifier}) was created for test-result {TestResultId}.", issue.IssueId, identifier, testResult.TestResultId);
            } catch (Exception ex) {
                // A failed creation is logged and processing carries on with the attach step.
                logger.Error(ex, "An exception occured while creating a new issue with identifier {Identifier} for test-result {TestResultId}.", identifier, testResult.TestResultId);
            }
        }

        // Keeps the returned list free of duplicates by IssueId. It holds at most one issue here,
        // since this mode handles a single identifier.
        if (!issues.Exists(f => f.IssueId.Equals(issue.IssueId))) {
            issues.Add(issue);
        }

        // attach test-result
        try {
            // The link is added through issue.TestResults and the history item through
            // issue.HistoryItems, and both are written by this save. The issue then counts as
            // modified even when it was just created, so a new issue shows up in both events.
            issue.TestResults.Add(new IssueTestResult() {
                CreatedAt = DateTime.UtcNow,
                IssueId = issue.IssueId,
                TestResultId = testResult.TestResultId
            });
            issue.HistoryItems.Add(new IssueHistoryItem() {
                Action = "ATTACH_TESTRESULT",
                ItemGroup = historyItemGroup,
                RelatedObjectType = "TestResult",
                RelatedObjectId = testResult.TestResultId,
                CreatedAt = DateTime.UtcNow,
                CreatedByUserId = Common.Constants.Common.SystemUserId
            });
            await domainContext.SaveChangesAsync();
            modifiedIssues.Add(issue);
            logger.Debug("The test-result {TestResultId} was attached to issue {IssueId}.", testResult.TestResultId, issue.IssueId);
        } catch (Exception ex) {
            logger.Error(ex, "An exception occured while attaching test-result {TestResultId} to issue {IssueId}.", testResult.TestResultId, issue.IssueId);
        }

        // evaluate and set the issue owner
        if (isNew) {
            // Owner and assignee are only set on issues created in this run; existing issues keep
            // theirs. SetIssueOwnerAsync does its own license and permission check, save, reload
            // and IssuesModified event, and gets this run's history group so SET_OWNER joins it.
            if (testResult.ParameterValues.FirstOrDefault(pv => pv.Name.Equals(InternalParameters.ISSUE_OWNEDBY))?.ValueString is string ownedBy
                && !string.IsNullOrWhiteSpace(ownedBy)) {
                issue = await SetIssueOwnerAsync(issue.IssueId, ownedBy, historyItemGroup);
            }
        }

        // evaluate and set the issue assignee
        if (isNew) {
            // Same as the owner step, using ISSUE_ASSIGNEDTO and AssignIssueToUserAsync, which
            // also sends its own IssuesModified event.
            if (testResult.ParameterValues.FirstOrDefault(pv => pv.Name.Equals(InternalParameters.ISSUE_ASSIGNEDTO))?.ValueString is string assignedTo
                && !string.IsNullOrWhiteSpace(assignedTo)) {
                issue = await AssignIssueToUserAsync(issue.IssueId, assignedTo, historyItemGroup);
            }
        }

        // Events are sent once after all database work of the run, each with the ids collected in
        // its list.
        if (newIssues.Count > 0) {
            messenger.Send(new IssuesCreated() { IssueIds = newIssues.Select(i => i.IssueId).ToList() });
        }
        if (modifiedIssues.Count > 0) {
            messenger.Send(new IssuesModified() { IssueIds = modifiedIssues.Select(i => i.IssueId).ToList() });
        }

        return issues;
    }

    /// <summary>
    /// DEFECT mode keeps one issue per defect of the result. A result with an empty defect
    /// collection is handled in TEST mode instead.
    /// </summary>
    private async Task<List<Issue>> processIssueHandlingByDefectAsync(TestResult testResult, CancellationToken cancellationToken) {
        logger.Information("Processing issue-handling in DEFECT-Mode for test-result {TestResultId}.", testResult.TestResultId);

        // Only a non-null, empty collection matches this test and triggers the fallback, whose
        // return value is passed straight through.
        if (testResult.Defects?.Count == 0) {
            logger.Information("Falling back to TEST-Mode because the test-result {TestResultId} has no defects.", testResult.TestResultId);
            return await processIssueHandlingByTestAsync(testResult, cancellationToken);
        }

        var issues = new List<Issue>();
        var newIssues = new List<Issue>();
        var modifiedIssues = new List<Issue>();

        // Each defect is processed on its own with its own identifier, history group, issue lookup
        // and link row.
        foreach (var defect in testResult.Defects) {
            // Example: TestId 42, Key "Login", Code "E1" gives "test-42-Login-E1". The
            // ISSUE_IDENTIFIER override applies to every defect, so all defects then map to one
            // issue: the first creates and saves it, and later ones find it and attach their own
            // defect link.
            var identifier = $"test-{testResult.TestId}-{defect.Key}-{defect.Code}";
            if (testResult.ParameterValues.FirstOrDefault(pv => pv.Name.Equals(InternalParameters.ISSUE_IDENTIFIER))?.ValueString is string paramValueIdentifier
                && !string.IsNullOrWhiteSpace(paramValueIdentifier)) {
                identifier = paramValueIdentifier;
            }
            logger.Verbose("Identifier {Identifier} evaluated for test-result {TestResultId} and defect {TestResultDefectId}.", identifier, testResult.TestResultId, defect.TestResultDefectId);

            // A fresh group per defect keeps the history entries of different defects apart, even
            // when they land on the same issue.
            var historyItemGroup = Guid.NewGuid();

            // check if an issue for the identifier already exists
            var issue = await domainContext.Issues.FirstOrDefaultAsync(f => f.Identifier.Equals(identifier));
            if (issue == null && testResult.StatusId == (int)TestResultStatusEnum.Success) {
                logger.Verbose("The test-result {TestResultId} was successful and there's no existing issue for the identifier {Identifier}. No need to create an issue.", testResult.TestResultId, identifier);
                continue;
            }

            var isNew = false;

            if (issue == null) {
                // create a new issue
                try {
                    isNew = true;
                    // evaluate defect title
                    var defect_title = $"Testcase '{testResult.Test.Name}' failed: {defect.Message}";
                    if (testResult.ParameterValues.FirstOrDefault(pv => pv.Name.Equals(InternalParameters.ISSUE_TITLE))?.ValueString is string paramValueTitle
                        && !string.IsNullOrWhiteSpace(paramValueTitle)) {
                        defect_title = paramValueTitle;
                    }

                    // evaluate defect description
                    var defect_description = "";
                    if (testResult.ParameterValues.FirstOrDefault(pv => pv.Name.Equals(InternalParameters.ISSUE_DESCRIPTION))?.ValueString is string paramValueDescription
                        && !string.IsNullOrWhiteSpace(paramValueDescription)) {
                        defect_description = paramValueDescription;
                    }

                    // create and save the new issue
                    issue = new Issue() {
                        Identifier = identifier,
                        CreatedAt = DateTime.UtcNow,
                        CreatedByUserId = Common.Constants.Common.SystemUserId,
                        Status = IssueStatus.Open,
                        Title = defect_title,
                        Description = defect_description
                    };
                    issue.HistoryItems.Add(new IssueHistoryItem() {
                        Action = "CREATE",
                        ItemGroup = historyItemGroup,
                        CreatedAt = DateTime.UtcNow,
                        CreatedByUserId = Common.Constants.Common.SystemUserId
                    });
                    await domainContext.AddAsync(issue);
                    await domainContext.SaveChangesAsync();
                    newIssues.Add(issue);
                    logger.Information("A new issue {IssueId} (Identifier={Identifier}) was created for test-result {TestResultId}.", issue.IssueId, identifier, testResult.TestResultId);
                } catch (Exception ex) {
                    logger.Error(ex, "An exception occured while creating a new issue with identifier {Identifier} for test-result {TestResultId}.", identifier, testResult.TestResultId);
                }
            }

            // attach test-result
            try {
                // The link is added through the IssueTestResults DbSet with the explicit IssueId
                // and TestResultDefectId, so each defect attached to an issue gets its own link
                // row.
                domainContext.IssueTestResults.Add(new IssueTestResult() {
                    CreatedAt = DateTime.UtcNow,
                    IssueId = issue.IssueId,
                    TestResultId = testResult.TestResultId,
                    TestResultDefectId = defect.TestResultDefectId
                });
                domainContext.IssueHistoryItems.Add(new IssueHistoryItem() {
                    IssueId = issue.IssueId,
                    Action = "ATTACH_TESTRESULT",
                    ItemGroup = historyItemGroup,
                    RelatedObjectType = "TestResult",
                    RelatedObjectId = testResult.TestResultId,
                    CreatedAt = DateTime.UtcNow,
                    CreatedByUserId = Common.Constants.Common.SystemUserId
                });
                await domainContext.SaveChangesAsync();
                modifiedIssues.Add(issue);
                logger.Debug("The test-result {TestResultId} was attached to issue {IssueId}.", testResult.TestResultId, issue.IssueId);
            } catch (Exception ex) {
                logger.Error(ex, "An exception occured while attaching test-result {TestResultId} to issue {IssueId}.", testResult.TestResultId, issue.IssueId);
            }

            // evaluate and set the issue owner
            if (isNew) {
                if (testResult.ParameterValues.FirstOrDefault(pv => pv.Name.Equals(InternalParameters.ISSUE_OWNEDBY))?.ValueString is string ownedBy
                    && !string.IsNullOrWhiteSpace(ownedBy)) {
                    issue = await SetIssueOwnerAsync(issue.IssueId, ownedBy, historyItemGroup);
                }
            }

            // evaluate and set the issue assignee
            if (isNew) {
                if (testResult.ParameterValues.FirstOrDefault(pv => pv.Name.Equals(InternalParameters.ISSUE_ASSIGNEDTO))?.ValueString is string assignedTo
                    && !string.IsNullOrWhiteSpace(assignedTo)) {
                    issue = await AssignIssueToUserAsync(issue.IssueId, assignedTo, historyItemGroup);
                }
            }

            // Adds each issue to the result once, even when several defects attach to it,
            // reloading it with its history items and test results so the caller sees the state
            // after all saves.
            if (!issues.Exists(f => f.IssueId.Equals(issue.IssueId))) {
                issue = await domainContext.Issues
                    .Include(f => f.HistoryItems)
                    .Include(f => f.TestResults)
                    .FirstOrDefaultAsync(i => i.IssueId.Equals(issue.IssueId));
                issues.Add(issue);
            }
        }

        if (newIssues.Count > 0) {
            messenger.Send(new IssuesCreated() { IssueIds = newIssues.Select(i => i.IssueId).ToList() });
        }
        if (modifiedIssues.Count > 0) {
            messenger.Send(new IssuesModified() { IssueIds = modifiedIssues.Select(i => i.IssueId).ToList() });
        }

        return issues;
    }

    /// <summary>
    /// TESTRULE mode works like DEFECT mode, with two differences. The identifier is always built
    /// from test and defect, ignoring ISSUE_IDENTIFIER, and there is no fallback: a result with no
    /// defects yields an empty list and sends no events.
    /// </summary>
    private async Task<List<Issue>> processIssueHandlingByTestRuleAsync(TestResult testResult, CancellationToken cancellationToken) {
        logger.Information("Processing issue-handling in TESTRULE-Mode for test-result {TestResultId}.", testResult.TestResultId);

        var issues = new List<Issue>();
        var newIssues = new List<Issue>();
        var modifiedIssues = new List<Issue>();

        foreach (var defect in testResult.Defects) {
            // Example: TestId 7, Key "Rule3", Code "W" gives "test-7-Rule3-W". Because no
            // parameter can override it, each distinct defect key and code keeps its own issue
            // across runs.
            var identifier = $"test-{testResult.TestId}-{defect.Key}-{defect.Code}";
            logger.Verbose("Identifier {Identifier} evaluated for test-result {TestResultId} and defect {TestResultDefectId}.", identifier, testResult.TestResultId, defect.TestResultDefectId);

            var historyItemGroup = Guid.NewGuid();

            // check if an issue for the identifier already exists
            var issue = await domainContext.Issues.FirstOrDefaultAsync(f => f.Identifier.Equals(identifier));
            if (issue == null && testResult.StatusId == (int)TestResultStatusEnum.Success) {
                logger.Verbose("The test-result {TestResultId} was successful and there's no existing issue for the identifier {Identifier}. No need to create an issue.", testResult.TestResultId, identifier);
                continue;
            }

            var isNew = false;

            if (issue == null) {
                // create a new issue
                try {
                    isNew = true;
                    // evaluate defect title
                    var defect_title = $"Testcase '{testResult.Test.Name}' failed: {defect.Message}";
                    if (testResult.ParameterValues.FirstOrDefault(pv => pv.Name.Equals(InternalParameters.ISSUE_TITLE))?.ValueString is string paramValueTitle
                        && !string.IsNullOrWhiteSpace(paramValueTitle)) {
                        defect_title = paramValueTitle;
                    }

                    // evaluate defect description
                    var defect_description = "";
                    if (testResult.ParameterValues.FirstOrDefault(pv => pv.Name.Equals(InternalParameters.ISSUE_DESCRIPTION))?.ValueString is string paramValueDescription
                        && !string.IsNullOrWhiteSpace(paramValueDescription)) {
                        defect_description = paramValueDescription;
                    }

                    // create and save the new issue
                    issue = new Issue() {
                        Identifier = identifier,
                        CreatedAt = DateTime.UtcNow,
                        CreatedByUserId = Common.Constants.Common.SystemUserId,
                        Status = IssueStatus.Open,
                        Title = defect_title,
                        Description = defect_description
                    };
                    issue.HistoryItems.Add(new IssueHistoryItem() {
                        Action = "CREATE",
                        ItemGroup = historyItemGroup,
                        CreatedAt = DateTime.UtcNow,
                        CreatedByUserId = Common.Constants.Common.SystemUserId
                    });
                    await domainContext.AddAsync(issue);
                    await domainContext.SaveChangesAsync();
                    newIssues.Add(issue);
                    logger.Information("A new issue {IssueId} (Identifier={Identifier}) was created for test-result {TestResultId}.", issue.IssueId, identifier, testResult.TestResultId);
                } catch (Exception ex) {
                    logger.Error(ex, "An exception occured while creating a new issue with identifier {Identifier} for test-result {TestResultId}.", identifier, testResult.TestResultId);
                }
            }

            // attach test-result
            try {
                // One link row per defect, carrying its TestResultDefectId, plus an
                // ATTACH_TESTRESULT history item in this defect's group.
                domainContext.IssueTestResults.Add(new IssueTestResult() {
                    CreatedAt = DateTime.UtcNow,
                    IssueId = issue.IssueId,
                    TestResultId = testResult.TestResultId,
                    TestResultDefectId = defect.TestResultDefectId
                });
                domainContext.IssueHistoryItems.Add(new IssueHistoryItem() {
                    IssueId = issue.IssueId,
                    Action = "ATTACH_TESTRESULT",
                    ItemGroup = historyItemGroup,
                    RelatedObjectType = "TestResult",
                    RelatedObjectId = testResult.TestResultId,
                    CreatedAt = DateTime.UtcNow,
                    CreatedByUserId = Common.Constants.Common.SystemUserId
                });
                await domainContext.SaveChangesAsync();
                modifiedIssues.Add(issue);
                logger.Debug("The test-result {TestResultId} was attached to issue {IssueId}.", testResult.TestResultId, issue.IssueId);
            } catch (Exception ex) {
                logger.Error(ex, "An exception occured while attaching test-result {TestResultId} to issue {IssueId}.", testResult.TestResultId, issue.IssueId);
            }

            // evaluate and set the issue owner
            if (isNew) {
                if (testResult.ParameterValues.FirstOrDefault(pv => pv.Name.Equals(InternalParameters.ISSUE_OWNEDBY))?.ValueString is string ownedBy
                    && !string.IsNullOrWhiteSpace(ownedBy)) {
                    issue = await SetIssueOwnerAsync(issue.IssueId, ownedBy, historyItemGroup);
                }
            }

            // evaluate and set the issue assignee
            if (isNew) {
                if (testResult.ParameterValues.FirstOrDefault(pv => pv.Name.Equals(InternalParameters.ISSUE_ASSIGNEDTO))?.ValueString is string assignedTo
                    && !string.IsNullOrWhiteSpace(assignedTo)) {
                    issue = await AssignIssueToUserAsync(issue.IssueId, assignedTo, historyItemGroup);
                }
            }

            // Adds each issue to the result once, reloaded with history items and test results
            // after this defect's changes.
            if (!issues.Exists(f => f.IssueId.Equals(issue.IssueId))) {
                issue = await domainContext.Issues
                    .Include(f => f.HistoryItems)
                    .Include(f => f.TestResults)
                    .FirstOrDefaultAsync(i => i.IssueId.Equals(issue.IssueId));
                issues.Add(issue);
            }
        }

        // IssuesCreated lists the issues created in this run, and IssuesModified lists every issue
        // a defect was attached to. IssuesModified repeats an id for each defect that attached to
        // the same issue.
        if (newIssues.Count > 0) {
            messenger.Send(new IssuesCreated() { IssueIds = newIssues.Select(i => i.IssueId).ToList() });
        }
        if (modifiedIssues.Count > 0) {
            messenger.Send(new IssuesModified() { IssueIds = modifiedIssues.Select(i => i.IssueId).ToList() });
        }

        return issues;
    }

    /// <summary>
    /// Resolves a list of search-strings into a list of user-ids
    /// </summary>
    /// <param name="searchStrings"></param>
    /// <returns></returns>
    private async Task<List<string>> resolveUserSearchStringsAsync(List<string> searchStrings) {
        // Each search string goes through FindUserAsync. Strings that match no user are dropped,
        // and repeated matches are collapsed: two strings resolving to the same user give one id.
        // If none resolve, the list is empty, and a Contains filter over it matches no issues.
        var userIds = new List<string>();
        foreach (var s in searchStrings) {
            var user = await securityService.FindUserAsync(s);
            if (user != null && !userIds.Contains(user.Id)) {
                userIds.Add(user.Id);
            }
        }
        return userIds;
    }

    /// <summary>
    /// Lists the issues the executing identity may see, filtered, sorted (e.g. "desc(CreatedAt),Title") and paged.
    /// The list "my" holds the issues of the executing user (assigned to, owned or created by), any other list all of them.
    /// </summary>
    public async Task<PagedItemsResult<Issue>> GetIssuesOfListAsync(string listId, string identifier, string title, List<long> issueIds, List<IssueStatus> status, List<IssuePriority> priorities, List<string> createdBy, List<string> ownedBy, List<string> assignedTo, string sortBy, long skip = 0, long take = 10) {
        // Throws NotLicensedException when the feature isn't licensed, before any query runs.
        checkLicense();
        bool hasIdentity = await securityService.HasIdentityAsync();
        var canManageAll = hasIdentity && await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_All);
        var canManageOwn = hasIdentity && await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_Own);
        // With no identity, neither claim is checked and the listing goes on without forcing the
        // own-issues filter. With an identity, at least one of the two claims is required.
        if (hasIdentity && !canManageAll && !canManageOwn) {
            throw new AccessDeniedException();
        }

        var query = domainContext.Issues
            .Include(f => f.CreatedByUser)
            .Include(f => f.AssignedToUser)
            .Include(f => f.OwnedByUser)
            .Where(f => f.DeletedAt == null);
        // total counts every issue not marked deleted, before the list and search filters.
        // filteredTotal, counted after them, is the figure paging works against.
        var total = await query.LongCountAsync();

        // The "my" list (case-insensitive) and any caller holding only the manage-own claim both
        // get the filter that keeps issues the executing user is assigned to, owns or created,
        // whatever listId was given.
        if ("my".Equals(listId, StringComparison.InvariantCultureIgnoreCase) || (hasIdentity && canManageOwn && !canManageAll)) {
            var executingUserId = await securityService.GetExecutingUserIdAsync();
            query = query.Where(f => f.AssignedToUserId == executingUserId || f.OwnedByUserId == executingUserId || f.CreatedByUserId == executingUserId);
        }
        if (!string.IsNullOrWhiteSpace(identifier)) {
            query = query.Where(f => EF.Functions.Like(f.Identifier, "%" + identifier + "%"));
        }
        if (!string.IsNullOrWhiteSpace(title)) {
            query = query.Where(f => EF.Functions.Like(f.Title, "%" + title + "%"));
        }
        if (issueIds != null && issueIds.Count > 0) {
            query = query.Where(f => issueIds.Contains(f.IssueId));
        }
        if (status != null && status.Count > 0) {
            query = query.Where(f => status.Contains(f.Status));
        }
        if (priorities != null && priorities.Count > 0) {
            query = query.Where(f => priorities.Contains(f.Priority));
        }
        if (createdBy != null && createdBy.Count > 0) {
            // The user filters compare stored user ids against the ids resolved from the search
            // strings. All given filters apply together, so an issue must pass each of them.
            var userIds = await resolveUserSearchStringsAsync(createdBy);
            query = query.Where(f => userIds.Contains(f.CreatedByUserId));
        }
        if (ownedBy != null && ownedBy.Count > 0) {
            var userIds = await resolveUserSearchStringsAsync(ownedBy);
            query = query.Where(f => userIds.Contains(f.OwnedByUserId));
        }
        if (assignedTo != null && assignedTo.Count > 0) {
            var userIds = await resolveUserSearchStringsAsync(assignedTo);
            query = query.Where(f => userIds.Contains(f.AssignedToUserId));
        }
        var filteredTotal = await query.LongCountAsync();

        // The default order of newest IssueId first is used only when sortBy yields no fields.
        IOrderedQueryable<Issue> orderedQuery = query.OrderByDescending(f => f.IssueId);
        // Example: "desc(CreatedAt), Title" splits and trims to ["desc(CreatedAt)", "Title"].
        // Blank entries from null or doubled commas are dropped.
        var sortFields = (sortBy ?? "").Split(',').Select(str => str.Trim()).Where(str => !string.IsNullOrWhiteSpace(str)).ToList();
        for (var i = 0; i < sortFields.Count; i++) {
            var descending = sortFields[i].StartsWith("desc(", StringComparison.InvariantCultureIgnoreCase);
            // "desc(CreatedAt)" gives "CreatedAt" and sets descending. "asc(Title)" gives "Title"
            // in ascending order, since only the desc( prefix sets descending. A field with no
            // parenthesis is used as written.
            var sortField = sortFields[i].Contains("(") ? sortFields[i].Substring(sortFields[i].IndexOf('(') + 1).TrimEnd(')') : sortFields[i];
            // The field name is matched against Issue's property names ignoring case, and the
            // canonical name is passed to EF.Property. An unknown name throws instead of being
            // ignored.
            var property = typeof(Issue).GetProperties().FirstOrDefault(p => p.Name.Equals(sortField, StringComparison.InvariantCultureIgnoreCase))
                ?? throw new Exception($"The property '{sortField}' isn't known for sorting issues.");
            // The first field starts a fresh ordering on query, replacing the default; each later
            // field adds a ThenBy or ThenByDescending in the order given.
            if (i == 0) {
                orderedQuery = descending ? query.OrderByDescending(f => EF.Property<object>(f, property.Name)) : query.OrderBy(f => EF.Property<object>(f, property.Name));
            } else {
                orderedQuery = descending ? orderedQuery.ThenByDescending(f => EF.Property<object>(f, property.Name)) : orderedQuery.ThenBy(f => EF.Property<object>(f, property.Name));
            }
        }

        // skip and take are cast to int for the query. Example: skip 20, take 10 returns the 21st
        // to 30th issue of the filtered, ordered set.
        return new PagedItemsResult<Issue>(await orderedQuery.Skip((int)skip).Take((int)take).ToListAsync(), skip, take, total, filteredTotal);
    }

    /// <summary>
    /// Loads several complete issues by id. A caller holding only manage-own gets just the issues
    /// that are theirs, and other ids are silently left out rather than refused.
    /// </summary>
    public async Task<List<Issue>> GetIssuesAsync(params long[] issueId) {
        checkLicense();
        bool hasIdentity = await securityService.HasIdentityAsync();
        var canManageAll = hasIdentity && await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_All);
        var canManageOwn = hasIdentity && await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_Own);
        if (hasIdentity && !canManageAll && !canManageOwn) {
            throw new AccessDeniedException();
        }

        // API clients need the manage-all claim here, since the manage-own filter can never match
        // an issue for them.
        if (hasIdentity && await securityService.IsClientAsync() && !canManageAll) {
            throw new AccessDeniedException("The authenticated API client is not allowed to access all issues! Accessing only own issues is allowed but doesn't make sense for an API client, because a issue cannot be assigned to an API client.");
        }

        // Ids that match no issue are simply absent from the result. The own-issues filter is
        // applied in memory after the full load.
        var issues = await loadCompleteIssuesAsync(issueId);

        if (hasIdentity && canManageOwn && !canManageAll) {
            var executingUserId = await securityService.GetExecutingUserIdAsync();
            issues = issues.Where(i => isIssueOfUser(i, executingUserId)).ToList();
        }

        return issues;
    }

    /// <summary>
    /// Unlike GetIssuesAsync, this checks the claims directly with no separate branch for calls
    /// without an identity.
    /// </summary>
    public async Task<Issue> GetIssueAsync(long issueId) {
        checkLicense();
        bool canManageAll = await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_All);
        bool canManageOwn = await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_Own);
        if (!canManageAll && !canManageOwn) {
            throw new AccessDeniedException();
        }

        if (await securityService.IsClientAsync() && !canManageAll) {
            throw new AccessDeniedException("The authenticated API client is not allowed to access all issues! Accessing only own issues is allowed but doesn't make sense for an API client, because a issue cannot be assigned to an API client.");
        }

        var issue = await loadCompleteIssueAsync(issueId);

        // A missing issue is returned as null without the ownership check. An existing issue that
        // isn't the caller's throws instead of being hidden.
        if (issue != null && canManageOwn && !canManageAll) {
            var executingUserId = await securityService.GetExecutingUserIdAsync();
            if (!isIssueOfUser(issue, executingUserId)) {
                throw new AccessDeniedException();
            }
        }

        return issue;
    }

    /// <summary>
    /// Applies a full set of field values in one call. Each field that differs gets its own history
    /// item, all sharing one group, and a single save, reload and IssuesModified event follow when
    /// anything changed.
    /// </summary>
    public async Task<Issue> UpdateIssueAsync(long issueId, string title, string description, string assignedToUserId, string ownedByUserId, IssueStatus status, IssuePriority priority, Guid? historyItemGroup = null) {
        checkLicense();
        // Blank user ids are normalized to null, which the comparisons below treat as unassigned
        // or without owner.
        if (string.IsNullOrWhiteSpace(assignedToUserId)) {
            assignedToUserId = null;
        }
        if (string.IsNullOrWhiteSpace(ownedByUserId)) {
            ownedByUserId = null;
        }

        var issue = await loadCompleteIssueAsync(issueId);

        // Without an identity the change is recorded under the system user id and no permission
        // checks run. This is the path the test-result processing takes when it calls the setters.
        var executingUserId = Common.Constants.Common.SystemUserId;
        if (await securityService.HasIdentityAsync()) {
            executingUserId = await securityService.GetExecutingUserIdAsync();
            var canManageAll = await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_All);
            var canManageOwn = await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_Own);
            bool applyUserFilter = canManageOwn && !canManageAll;
            if (!canManageAll && !canManageOwn) {
                throw new AccessDeniedException();
            }
            // Callers with only manage-own must be the assignee, owner or creator of the issue.
            // The issue's user ids are lowercased before being compared with the executing user's
            // id.
            if (applyUserFilter) {
                if ((issue.AssignedToUserId ?? "").ToLower() != executingUserId
                    && (issue.OwnedByUserId ?? "").ToLower() != executingUserId
                    && (issue.CreatedByUserId ?? "").ToLower() != executingUserId) {
                    throw new AccessDeniedException();
                }
            }

            // API clients need manage-all for any change, matching the read methods.
            if (await securityService.IsClientAsync() && !canManageAll) {
                throw new AccessDeniedException("The authenticated API client is not allowed to access all issues! Accessing only own issues is allowed but doesn't make sense for an API client, because a issue cannot be assigned to an API client.");
            }
        }

        // A caller-supplied group lets these items join a larger operation's history; otherwise a
        // fresh one covers every item this call adds.
        if (!historyItemGroup.HasValue) {
            historyItemGroup = Guid.NewGuid();
        }

        var hasChanges = false;

        // The title comparison is an ordinal, case-sensitive Equals, so changing "Bug" to "bug"
        // counts as a change and is logged.
        if (!issue.Title.Equals(title)) {
            var oldTitle = issue.Title;
            issue.Title = title;
            issue.HistoryItems.Add(new IssueHistoryItem() {
                Action = "SET_FIELD",
                ItemGroup = historyItemGroup.Value,
                Field = "TITLE",
                OldValueString = oldTitle,
                ValueString = issue.Title,
                CreatedAt = DateTime.UtcNow,
                CreatedByUserId = executingUserId
            });
            hasChanges = true;
        }

        // A description equal to the empty paragraph markup "<p><span></span></p>" leaves the
        // stored description as it is, so an empty editor value doesn't overwrite it.
        if (description != "<p><span></span></p>" && !issue.Description.Equals(description)) {
            var oldDescription = issue.Description;
            issue.Description = description;
            issue.HistoryItems.Add(new IssueHistoryItem() {
                Action = "SET_FIELD",
                ItemGroup = historyItemGroup.Value,
                Field = "DESCRIPTION",
                OldValueString = oldDescription,
                ValueString = issue.Description,
                CreatedAt = DateTime.UtcNow,
                CreatedByUserId = executingUserId
            });
            hasChanges = true;
        }

        // User ids are compared ignoring case, with null treated as "": "ABC" against "abc" is no
        // change, and null against "" is no change either.
        if ((issue.AssignedToUserId ?? "").ToLower() != (assignedToUserId ?? "").ToLower()) {
            Domain.User assignedToUser = null;
            if (!string.IsNullOrWhiteSpace(assignedToUserId)) {
                assignedToUser = await securityService.GetUserAsync(assignedToUserId);
                // A disabled target user throws before this method's SaveChangesAsync, so none of
                // the edits made earlier in this call are saved by it.
                if (!assignedToUser.IsEnabled) {
                    throw new Exception($"The user with the ID '{assignedToUserId}' is not enabled!");
                }
            }

            var oldAssignedToUserId = issue.AssignedToUserId;
            var oldAssignedToUser = issue.AssignedToUser?.Fullname;
            issue.AssignedToUserId = assignedToUserId;
            // The navigation property is set along with the id, because the history item's
            // ValueFormatted reads its Fullname. It stays null when unassigning.
            issue.AssignedToUser = assignedToUser;
            issue.HistoryItems.Add(new IssueHistoryItem() {
                Action = "ASSIGN",
                ItemGroup = historyItemGroup.Value,
                RelatedObjectType = "User",
                OldValueString = oldAssignedToUserId,
                OldValueFormatted = oldAssignedToUser,
                ValueString = issue.AssignedToUserId,
                ValueFormatted = issue.AssignedToUser?.Fullname,
                CreatedAt = DateTime.UtcNow,
                CreatedByUserId = executingUserId
            });
            hasChanges = true;
        }

        if ((issue.OwnedByUserId ?? "").ToLower() != (ownedByUserId ?? "").ToLower()) {
            Domain.User ownedByUser = null;
            if (!string.IsNullOrWhiteSpace(ownedByUserId)) {
                ownedByUser = await securityService.GetUserAsync(ownedByUserId);
                if (!ownedByUser.IsEnabled) {
                    throw new Exception($"The user with the ID '{ownedByUserId}' is not enabled!");
                }
            }

            var oldOwnedByUserId = issue.OwnedByUserId;
            var oldOwnedByUser = issue.OwnedByUser?.Fullname;
            issue.OwnedByUserId = ownedByUserId;
            issue.OwnedByUser = ownedByUser;
            issue.HistoryItems.Add(new IssueHistoryItem() {
                Action = "SET_OWNER",
                ItemGroup = historyItemGroup.Value,
                RelatedObjectType = "User",
                OldValueString = oldOwnedByUserId,
                OldValueFormatted = oldOwnedByUser,
                ValueString = issue.OwnedByUserId,
                ValueFormatted = issue.OwnedByUser?.Fullname,
                CreatedAt = DateTime.UtcNow,
                CreatedByUserId = executingUserId
            });
            hasChanges = true;
        }

        // Status values are stored in history as upper-cased enum names, e.g. Open becomes "OPEN".
        if (issue.Status != status) {
            var oldStatus = issue.Status;
            issue.Status = status;
            issue.HistoryItems.Add(new IssueHistoryItem() {
                Action = "SET_STATUS",
                ItemGroup = historyItemGroup.Value,
                OldValueString = oldStatus.ToString().ToUpper(),
                ValueString = issue.Status.ToString().ToUpper(),
                CreatedAt = DateTime.UtcNow,
                CreatedByUserId = executingUserId
            });
            hasChanges = true;
        }

        // Priority values are stored in history as their integer values in the numeric fields
        // rather than as text.
        if (issue.Priority != priority) {
            var oldPriority = issue.Priority;
            issue.Priority = priority;
            issue.HistoryItems.Add(new IssueHistoryItem() {
                Action = "SET_PRIORITY",
                ItemGroup = historyItemGroup.Value,
                OldValueNumeric = (int)oldPriority,
                ValueNumeric = (int)issue.Priority,
                CreatedAt = DateTime.UtcNow,
                CreatedByUserId = executingUserId
            });
            hasChanges = true;
        }

        // When nothing differs there is no save, no reload and no event, and the issue is returned
        // exactly as loaded.
        if (hasChanges) {
            await domainContext.SaveChangesAsync();
            issue = await loadCompleteIssueAsync(issueId);
            messenger.Send(new IssuesModified() { IssueIds = new List<long>() { issueId } });
            logger.Debug("The issue {IssueId} was updated.", issue.IssueId);
        }

        return issue;
    }

    /// <summary>
    /// Changes only the assignee. A null or blank id unassigns the issue, and the steps follow
    /// UpdateIssueAsync: load, permission check, compare, history item, save, reload, event.
    /// </summary>
    public async Task<Issue> AssignIssueToUserAsync(long issueId, string assignedToUserId, Guid? historyItemGroup = null) {
        checkLicense();
        var issue = await loadCompleteIssueAsync(issueId);

        // Normalized after loading, so a blank id compares as unassigned against the stored value.
        if (string.IsNullOrWhiteSpace(assignedToUserId)) {
            assignedToUserId = null;
        }

        var executingUserId = Common.Constants.Common.SystemUserId;
        if (await securityService.HasIdentityAsync()) {
            executingUserId = await securityService.GetExecutingUserIdAsync();
            var canManageAll = await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_All);
            var canManageOwn = await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_Own);
            bool applyUserFilter = canManageOwn && !canManageAll;
            if (!canManageAll && !canManageOwn) {
                throw new AccessDeniedException();
            }
            if (applyUserFilter) {
                if ((issue.AssignedToUserId ?? "").ToLower() != executingUserId
                    && (issue.OwnedByUserId ?? "").ToLower() != executingUserId
                    && (issue.CreatedByUserId ?? "").ToLower() != executingUserId) {
                    throw new AccessDeniedException();
                }
            }

            if (await securityService.IsClientAsync() && !canManageAll) {
                throw new AccessDeniedException("The authenticated API client is not allowed to access all issues! Accessing only own issues is allowed but doesn't make sense for an API client, because a issue cannot be assigned to an API client.");
            }
        }

        // The comparison ignores case and treats null as "". When the assignee is already the
        // target, the call writes nothing and sends no event.
        if ((issue.AssignedToUserId ?? "").ToLower() != (assignedToUserId ?? "").ToLower()) {
            Domain.User assignedToUser = null;
            if (!string.IsNullOrWhiteSpace(assignedToUserId)) {
                assignedToUser = await securityService.GetUserAsync(assignedToUserId);
                if (!assignedToUser.IsEnabled) {
                    throw new Exception($"The user with the ID '{assignedToUserId}' is not enabled!");
                }
            }

            var oldAssignedToUserId = issue.AssignedToUserId;
            var oldAssignedToUser = issue.AssignedToUser?.Fullname;
            issue.AssignedToUserId = assignedToUserId;
            issue.AssignedToUser = assignedToUser;
            // The test-result processing passes its run's group here, so ASSIGN joins that run's
            // CREATE item; direct callers get a fresh group.
            issue.HistoryItems.Add(new IssueHistoryItem() {
                Action = "ASSIGN",
                ItemGroup = historyItemGroup ?? Guid.NewGuid(),
                RelatedObjectType = "User",
                OldValueString = oldAssignedToUserId,
                OldValueFormatted = oldAssignedToUser,
                ValueString = issue.AssignedToUserId,
                ValueFormatted = issue.AssignedToUser?.Fullname,
                CreatedAt = DateTime.UtcNow,
                CreatedByUserId = executingUserId
            });
            // The reload returns the issue with its users, history items and test results filled
            // in after the save, before IssuesModified is sent.
            await domainContext.SaveChangesAsync();
            issue = await loadCompleteIssueAsync(issueId);
            messenger.Send(new IssuesModified() { IssueIds = new List<long>() { issueId } });
            logger.Debug("The issue {IssueId} was assigned to '{AssignedToUserId}'.", issue.IssueId, issue.AssignedToUserId);
        }
        return issue;
    }

    /// <summary>
    /// Changes only the owner, with the same normalization, permission rules and no-change short
    /// cut as AssignIssueToUserAsync.
    /// </summary>
    public async Task<Issue> SetIssueOwnerAsync(long issueId, string ownedByUserId, Guid? historyItemGroup = null) {
        checkLicense();
        var issue = await loadCompleteIssueAsync(issueId);

        if (string.IsNullOrWhiteSpace(ownedByUserId)) {
            ownedByUserId = null;
        }

        var executingUserId = Common.Constants.Common.SystemUserId;
        if (await securityService.HasIdentityAsync()) {
            executingUserId = await securityService.GetExecutingUserIdAsync();
            var canManageAll = await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_All);
            var canManageOwn = await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_Own);
            bool applyUserFilter = canManageOwn && !canManageAll;
            if (!canManageAll && !canManageOwn) {
                throw new AccessDeniedException();
            }
            if (applyUserFilter) {
                if ((issue.AssignedToUserId ?? "").ToLower() != executingUserId
                    && (issue.OwnedByUserId ?? "").ToLower() != executingUserId
                    && (issue.CreatedByUserId ?? "").ToLower() != executingUserId) {
                    throw new AccessDeniedException();
                }
            }

            if (await securityService.IsClientAsync() && !canManageAll) {
                throw new AccessDeniedException("The authenticated API client is not allowed to access all issues! Accessing only own issues is allowed but doesn't make sense for an API client, because a issue cannot be assigned to an API client.");
            }
        }

        // The comparison ignores case and treats null as "". An unchanged owner means no save and
        // no event, and a disabled target user throws before anything is saved.
        if ((issue.OwnedByUserId ?? "").ToLower() != (ownedByUserId ?? "").ToLower()) {
            Domain.User ownedByUser = null;
            if (!string.IsNullOrWhiteSpace(ownedByUserId)) {
                ownedByUser = await securityService.GetUserAsync(ownedByUserId);
                if (!ownedByUser.IsEnabled) {
                    throw new Exception($"The user with the ID '{ownedByUserId}' is not enabled!");
                }
            }

            var oldOwnedByUserId = issue.OwnedByUserId;
            var oldOwnedByUser = issue.OwnedByUser?.Fullname;
            issue.OwnedByUserId = ownedByUserId;
            issue.OwnedByUser = ownedByUser;
            issue.HistoryItems.Add(new IssueHistoryItem() {
                Action = "SET_OWNER",
                ItemGroup = historyItemGroup ?? Guid.NewGuid(),
                RelatedObjectType = "User",
                OldValueString = oldOwnedByUserId,
                OldValueFormatted = oldOwnedByUser,
                ValueString = issue.OwnedByUserId,
                ValueFormatted = issue.OwnedByUser?.Fullname,
                CreatedAt = DateTime.UtcNow,
                CreatedByUserId = executingUserId
            });
            // Saving, reloading and sending IssuesModified happen only on an actual change.
            await domainContext.SaveChangesAsync();
            issue = await loadCompleteIssueAsync(issueId);
            messenger.Send(new IssuesModified() { IssueIds = new List<long>() { issueId } });
            logger.Debug("The owner of issue {IssueId} was set to '{OwnedByUserId}'.", issue.IssueId, issue.OwnedByUserId);
        }

        return issue;
    }

    /// <summary>
    /// Changes only the status. The history item keeps old and new values as upper-cased enum
    /// names.
    /// </summary>
    public async Task<Issue> SetIssueStatusAsync(long issueId, IssueStatus status, Guid? historyItemGroup = null) {
        checkLicense();
        var issue = await loadCompleteIssueAsync(issueId);

        var executingUserId = Common.Constants.Common.SystemUserId;
        if (await securityService.HasIdentityAsync()) {
            executingUserId = await securityService.GetExecutingUserIdAsync();
            var canManageAll = await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_All);
            var canManageOwn = await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_Own);
            bool applyUserFilter = canManageOwn && !canManageAll;
            if (!canManageAll && !canManageOwn) {
                throw new AccessDeniedException();
            }
            if (applyUserFilter) {
                if ((issue.AssignedToUserId ?? "").ToLower() != executingUserId
                    && (issue.OwnedByUserId ?? "").ToLower() != executingUserId
                    && (issue.CreatedByUserId ?? "").ToLower() != executingUserId) {
                    throw new AccessDeniedException();
                }
            }

            if (await securityService.IsClientAsync() && !canManageAll) {
                throw new AccessDeniedException("The authenticated API client is not allowed to access all issues! Accessing only own issues is allowed but doesn't make sense for an API client, because a issue cannot be assigned to an API client.");
            }
        }

        // Setting the status it already has is a no-op: no history item, no save, no event.
        if (issue.Status != status) {
            var oldStatus = issue.Status;
            issue.Status = status;
            issue.HistoryItems.Add(new IssueHistoryItem() {
                Action = "SET_STATUS",
                ItemGroup = historyItemGroup ?? Guid.NewGuid(),
                OldValueString = oldStatus.ToString().ToUpper(),
                ValueString = issue.Status.ToString().ToUpper(),
                CreatedAt = DateTime.UtcNow,
                CreatedByUserId = executingUserId
            });
            await domainContext.SaveChangesAsync();
            issue = await loadCompleteIssueAsync(issueId);
            messenger.Send(new IssuesModified() { IssueIds = new List<long>() { issueId } });
            logger.Debug("The status of issue {IssueId} was set to '{Status}'.", issue.IssueId, issue.Status.ToString().ToUpper());
        }
        return issue;
    }

    /// <summary>
    /// Changes only the priority, recording old and new values as integers in the numeric history
    /// fields.
    /// </summary>
    public async Task<Issue> SetIssuePriorityAsync(long issueId, IssuePriority priority, Guid? historyItemGroup = null) {
        checkLicense();
        var issue = await loadCompleteIssueAsync(issueId);

        var executingUserId = Common.Constants.Common.SystemUserId;
        if (await securityService.HasIdentityAsync()) {
            executingUserId = await securityService.GetExecutingUserIdAsync();
            var canManageAll = await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_All);
            var canManageOwn = await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_Own);
            bool applyUserFilter = canManageOwn && !canManageAll;
            if (!canManageAll && !canManageOwn) {
                throw new AccessDeniedException();
            }
            if (applyUserFilter) {
                if ((issue.AssignedToUserId ?? "").ToLower() != executingUserId
                    && (issue.OwnedByUserId ?? "").ToLower() != executingUserId
                    && (issue.CreatedByUserId ?? "").ToLower() != executingUserId) {
                    throw new AccessDeniedException();
                }
            }

            if (await securityService.IsClientAsync() && !canManageAll) {
                throw new AccessDeniedException("The authenticated API client is not allowed to access all issues! Accessing only own issues is allowed but doesn't make sense for an API client, because a issue cannot be assigned to an API client.");
            }
        }

        // Setting the priority it already has is a no-op that returns the loaded issue.
        if (issue.Priority != priority) {
            var oldPriority = issue.Priority;
            issue.Priority = priority;
            issue.HistoryItems.Add(new IssueHistoryItem() {
                Action = "SET_PRIORITY",
                ItemGroup = historyItemGroup ?? Guid.NewGuid(),
                OldValueNumeric = (int)oldPriority,
                ValueNumeric = (int)issue.Priority,
                CreatedAt = DateTime.UtcNow,
                CreatedByUserId = executingUserId
            });
            await domainContext.SaveChangesAsync();
            issue = await loadCompleteIssueAsync(issueId);
            messenger.Send(new IssuesModified() { IssueIds = new List<long>() { issueId } });
            logger.Debug("The priority of issue {IssueId} was set to '{Priority}'.", issue.IssueId, issue.Priority);
        }
        return issue;
    }

    /// <summary>
    /// Changes only the title, following the same load, permission, history and save steps as the
    /// other setters.
    /// </summary>
    public async Task<Issue> SetIssueTitleAsync(long issueId, string title, Guid? historyItemGroup = null) {
        checkLicense();
        var issue = await loadCompleteIssueAsync(issueId);

        var executingUserId = Common.Constants.Common.SystemUserId;
        if (await securityService.HasIdentityAsync()) {
            executingUserId = await securityService.GetExecutingUserIdAsync();
            var canManageAll = await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_All);
            var canManageOwn = await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_Own);
            bool applyUserFilter = canManageOwn && !canManageAll;
            if (!canManageAll && !canManageOwn) {
                throw new AccessDeniedException();
            }
            if (applyUserFilter) {
                if ((issue.AssignedToUserId ?? "").ToLower() != executingUserId
                    && (issue.OwnedByUserId ?? "").ToLower() != executingUserId
                    && (issue.CreatedByUserId ?? "").ToLower() != executingUserId) {
                    throw new AccessDeniedException();
                }
            }

            if (await securityService.IsClientAsync() && !canManageAll) {
                throw new AccessDeniedException("The authenticated API client is not allowed to access all issues! Accessing only own issues is allowed but doesn't make sense for an API client, because a issue cannot be assigned to an API client.");
            }
        }

        // The title is compared case-sensitively, so a change in letter case alone is saved and
        // logged as a SET_FIELD item.
        if (!issue.Title.Equals(title)) {
            var oldTitle = issue.Title;
            issue.Title = title;
            issue.HistoryItems.Add(new IssueHistoryItem() {
                Action = "SET_FIELD",
                ItemGroup = historyItemGroup ?? Guid.NewGuid(),
                Field = "TITLE",
                OldValueString = oldTitle,
                ValueString = issue.Title,
                CreatedAt = DateTime.UtcNow,
                CreatedByUserId = executingUserId
            });
            await domainContext.SaveChangesAsync();
            issue = await loadCompleteIssueAsync(issueId);
            messenger.Send(new IssuesModified() { IssueIds = new List<long>() { issueId } });
            logger.Debug("The title of issue {IssueId} was set to '{Title}'.", issue.IssueId, issue.Title);
        }
        return issue;
    }

    #endregion

    #region " Common helper methods to reduce code redundance "

    /// <summary>
    /// Loads the complete issue including its users, history items and test-results
    /// </summary>
    /// <param name="issueId"></param>
    /// <returns></returns>
    private async Task<Issue> loadCompleteIssueAsync(long issueId) {
        // Returns null when no issue has this id. The setters and UpdateIssueAsync use the result
        // without a null check, so they expect an existing id.
        var issue = await domainContext.Issues
            .Include(f => f.CreatedByUser)
            .Include(f => f.AssignedToUser)
            .Include(f => f.OwnedByUser)
            .Include(f => f.HistoryItems)
                .ThenInclude(hi => hi.CreatedByUser)
            .Include(f => f.TestResults)
                .ThenInclude(tr => tr.TestResult)
                    .ThenInclude(tr => tr.Test)
            .Where(f => f.IssueId.Equals(issueId))
            .FirstOrDefaultAsync();

        return issue;
    }

    /// <summary>
    /// Loads the complete issues including their users, history items and test-results
    /// </summary>
    /// <param name="issueIds"></param>
    /// <returns>An asynchronous task with the issues</returns>
    private async Task<List<Issue>> loadCompleteIssuesAsync(params long[] issueIds) {
        // Contains over the id array filters to exactly those issues, and an empty array returns
        // an empty list. The same navigation paths are included as in the single-issue load.
        var issues = await domainContext.Issues
            .Include(f => f.CreatedByUser)
            .Include(f => f.AssignedToUser)
            .Include(f => f.OwnedByUser)
            .Include(f => f.HistoryItems)
                .ThenInclude(hi => hi.CreatedByUser)
            .Include(f => f.TestResults)
                .ThenInclude(tr => tr.TestResult)
                    .ThenInclude(tr => tr.Test)
            .Where(f => issueIds.Contains(f.IssueId))
            .ToListAsync();

        return issues;
    }

    /// <summary>
    /// Checks whether the issue is assigned to, owned by or created by the given user
    /// </summary>
    private static bool isIssueOfUser(Issue issue, string userId) {
        // Only the issue's ids are lowercased, so userId must already be lowercase to match. A
        // null id on the issue becomes "" and matches no real user id.
        return (issue.AssignedToUserId ?? "").ToLower() == userId
            || (issue.OwnedByUserId ?? "").ToLower() == userId
            || (issue.CreatedByUserId ?? "").ToLower() == userId;
    }

    /// <summary>
    /// Checks whether the license allows to use the issue-tracking feature
    /// </summary>
    /// <param name="throwException">Indicates whether to throw an exception or not (defaults to true)</param>
    /// <returns>True if the license is valid, otherwise false</returns>
    private bool checkLicense(bool throwException = true) {
        // Callers pass false only where a missing license should be reported without an exception,
        // as the issue processing of a test result does.
        if (this.licensingContext.IsFeatureAvailable(Licensing.Feature.IssueTracking)) {
            return true;
        }
        if (throwException) {
            throw new NotLicensedException(
                NotLicensedScopeType.Feature,
                Licensing.Feature.IssueTracking);
        }
        return false;
    }

    #endregion

}
}
