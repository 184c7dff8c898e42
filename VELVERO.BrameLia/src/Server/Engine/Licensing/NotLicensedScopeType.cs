namespace VELVERO.BrameLia.Server.Engine.Licensing
{
    /// <summary>
    /// What a <see cref="Exceptions.NotLicensedException"/> refuses.
    /// </summary>
    public enum NotLicensedScopeType
    {
        Feature,
        Datasource,
        Method
    }
}
