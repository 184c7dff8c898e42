/*
 * Holds hosting details set from outside: server URLs, content and web root paths, a configured
 * flag, and whether the process runs for Entity Framework commands. That last flag falls back to
 * WebRoot until it is set explicitly. PrimaryServerUrl is null when ServerUrls is null and throws
 * InvalidOperationException when the list is empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace VELVERO.BrameLia.Common.Environment
{
    /// <summary>
    /// Contains general informations about the executing environment.
    /// </summary>
    public class EnvironmentInfo  : IEnvironmentInfo
    {
        /// <summary>
        /// Null means the flag was never set. Once any value is assigned, WebRoot no longer affects
        /// IsEntityFrameworkCommand.
        /// </summary>
        private bool? isEntityFrameworkCommand;

        /// <summary>
        /// Indicator, whether hosting services have registered environmental information.
        /// </summary>
        public bool IsConfigured { get; set; }

        /// <summary>
        /// Indicator, whether the application was started by entity framework commands (such as migrations).
        /// 
        /// In this case only a favoured subset of services is configured - some services need to be disabled.
        /// </summary>
        public bool IsEntityFrameworkCommand
        {
            // Example: with no explicit value, a null or blank WebRoot gives true and a non-blank
            // path gives false. After setting false, the result stays false even without a
            // WebRoot.
            get { return isEntityFrameworkCommand ?? string.IsNullOrWhiteSpace(WebRoot); }
            set { isEntityFrameworkCommand = value; }
        }

        /// <summary>
        /// A list of hosted URL's.
        /// </summary>
        public List<string> ServerUrls { get; set; }

        /// <summary>
        /// The URL for the first hosting URL.
        /// </summary>
        public string PrimaryServerUrl => ServerUrls?.First();

        /// <summary>
        /// Path to the content root directory.
        /// </summary>
        public string ContentRoot { get; set; }

        /// <summary>
        /// Path to the web root directory, usually this is ContentRoot/wwwroot.
        /// </summary>
        /// <remarks> This is null, when Entity Framework is used. </remarks>
        public string WebRoot { get; set; }
    }
}
