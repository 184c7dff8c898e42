namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// How issues are derived from test results (tests) and which issue processing a method offers; stored upper-case.
    /// </summary>
    public enum IssueProcessingMode
    {
        Disabled,
        Test,
        QualityDefect,
        TestRule,
        None,
        Location,
        LocationValue,
        SingleRow,
        RowWithProbesMarked,
        RowWithIssueIndicator,
        Bind,
        ValueScript,
        TestCaseDefinition,
        Error,
        Importance,
        NoIssue,
        AutoResolvable,
        ManualResolvable
    }
}
