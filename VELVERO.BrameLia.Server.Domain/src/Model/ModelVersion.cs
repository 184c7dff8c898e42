namespace VELVERO.BrameLia.Server.Domain.Model
{
    /// <summary>
    /// The versions of the test model (export/import format).
    /// </summary>
    public enum ModelVersion
    {
        V200
    }
}
