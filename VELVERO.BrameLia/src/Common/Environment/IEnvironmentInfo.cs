namespace VELVERO.BrameLia.Common.Environment
{
    /// <summary>
    /// Contains general informations about the executing environment.
    /// </summary>
    public interface IEnvironmentInfo
    {
        /// <summary>
        /// Indicator, whether hosting services have registered environmental information.
        /// </summary>
        bool IsConfigured { get; set; }

        /// <summary>
        /// Indicator, whether the application was started by entity framework commands (such as migrations).
        /// </summary>
        bool IsEntityFrameworkCommand { get; set; }

        /// <summary>
        /// Path to the web root directory, usually this is ContentRoot/wwwroot.
        /// </summary>
        string WebRoot { get; set; }
    }
}
