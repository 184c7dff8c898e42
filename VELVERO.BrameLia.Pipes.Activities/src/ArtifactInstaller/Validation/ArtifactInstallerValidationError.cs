/*
 * A validation error that also names the artifact type and global id of the artifact that failed.
 */
using VELVERO.BrameLia.Pipes.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Validation
{
    public class ArtifactInstallerValidationError : ActivityValidationError
    {
        /// <summary>
        /// Serialized as the enum member's name instead of its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ArtifactType ArtifactType { get; set; }

        public string GlobalId { get; set; }
    }
}
