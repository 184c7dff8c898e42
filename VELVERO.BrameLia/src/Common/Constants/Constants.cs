namespace VELVERO.BrameLia.Common.Constants
{
    /// <summary>
    /// Names of the parameters that a test's control script sets to steer issue processing.
    /// </summary>
    public static class InternalParameters
    {
        public const string ISSUE_IDENTIFIER = "ISSUE_IDENTIFIER";
        public const string ISSUE_TITLE = "ISSUE_TITLE";
        public const string ISSUE_DESCRIPTION = "ISSUE_DESCRIPTION";
        public const string ISSUE_ASSIGNEDTO = "ISSUE_ASSIGNEDTO";
        public const string ISSUE_OWNEDBY = "ISSUE_OWNEDBY";
    }

    /// <summary>
    /// Values of the <see cref="CustomClaimTypes.Action"/> claims.
    /// </summary>
    public static class ActionClaims
    {
        public const string Issues_Manage_All = "issues.manage.all";
        public const string Issues_Manage_Own = "issues.manage.own";
    }

    /// <summary>
    /// Claim types of the application.
    /// </summary>
    public static class CustomClaimTypes
    {
        public const string Action = "action";
        public const string UserType = "usertype";
    }

    public static class Common
    {
        /// <summary>
        /// The user id recorded for what the system does by itself.
        /// </summary>
        public const string SystemUserId = "00000000-0000-0000-0000-000000000000";
    }
}
