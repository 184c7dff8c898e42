namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// What a run executes; the values are the ids of the RunScopes rows.
    /// </summary>
    public enum RunScopeEnum
    {
        Test = 1,
        Suite = 2
    }
}
