namespace VELVERO.BrameLia.Common.Configuration
{
    /// <summary>
    /// The settings of the "Database" section.
    /// </summary>
    public class DatabaseOptions
    {
        public string Connection { get; set; }
    }
}
