namespace VELVERO.BrameLia.Server.Engine.Licensing
{
    /// <summary>
    /// The licensable features, granted by the entitlements of a license (see LicenseInfo.Features).
    /// </summary>
    public enum Feature
    {
        Data,
        Design,
        Concurrency,
        IssueTracking,
        TestCaseRuleAssignment,
        LiveData,
        Alerting,
        EmailDelivery,
        ScriptExecution,
        WebhookAlerts,
        PowerAutomateIntegration,
        TestManagement,
        BasicIntegrations,
        AdvancedIntegrations,
        PremiumIntegrations,
        BasicDashboards,
        AdvancedDashboards,
        PremiumDashboards,
        CSharpConsole,
        SQL_DATASOURCES,
        HABOOH_DATASOURCES,
        SAP_DATASOURCES
    }
}
