/*
 * A validation result for one artifact that records which artifact it describes. It offers helpers
 * that create an error, warning, message or input request, stamp it with the activity name and add
 * it to the matching base-class list. Installers set Name and the Artifact properties first,
 * because each helper copies them into an entry when the entry is created.
 */
using VELVERO.BrameLia.Pipes.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Validation
{
    public class ArtifactInstallerValidationResult : ActivityValidationResult
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public ArtifactType ArtifactType { get; set; }
        public string ArtifactGlobalId { get; set; }
        public string ArtifactName { get; set; }
        public string ArtifactDescription { get; set; }

        /// <summary>
        /// Only Activity is stamped on the request, not ArtifactType or ArtifactGlobalId, so the
        /// artifact is identified through parameterName, such as "{globalId}.Update". Optional
        /// limits, options and values are passed through unchanged, and any left out stay null.
        /// </summary>
        public ActivityValidationInputRequest AddInputRequest(InputType inputType, string message, string parameterName, string label, string description, string code = "INPUT_REQUEST", string reason = null, int? minLength = null, int? maxLength = null, decimal? min = null, decimal? max = null, List<InputOption> options = null, object invalidValue = null, object defaultValue = null, Dictionary<string, object> payload = null)
        {
            var inputRequest = new ActivityValidationInputRequest
            {
                Activity = Name,
                InputType = inputType,

                Code = code,
                Reason = reason,
                Message = message,

                ParameterName = parameterName,
                Label = label,
                Description = description,

                MinLength = minLength,
                MaxLength = maxLength,
                Min = min,
                Max = max,

                Options = options,

                InvalidValue = invalidValue,
                DefaultValue = defaultValue,

                Payload = payload
            };

            Requests.Add(inputRequest);

            return inputRequest;
        }

        /// <summary>
        /// Returns the added entry so callers can set more fields on it. Changing ArtifactType or
        /// ArtifactGlobalId afterwards does not update entries that were already added.
        /// </summary>
        public ArtifactInstallerValidationError AddError(string code, string message, Exception exception = null)
        {
            var error = new ArtifactInstallerValidationError
            {
                ArtifactType = this.ArtifactType,
                GlobalId = ArtifactGlobalId,

                Activity = Name,
                Code = code,
                Message = message,
                Exception = exception
            };

            Errors.Add(error);

            return error;
        }

        public ArtifactInstallerValidationWarning AddWarning(string code, string message)
        {
            var warning = new ArtifactInstallerValidationWarning
            {
                ArtifactType = this.ArtifactType,
                GlobalId = ArtifactGlobalId,

                Activity = Name,
                Code = code,
                Message = message
            };

            Warnings.Add(warning);

            return warning;
        }

        public ArtifactInstallerValidationMessage AddMessage(string code, string message)
        {
            var validationMessage = new ArtifactInstallerValidationMessage
            {
                ArtifactType = this.ArtifactType,
                GlobalId = ArtifactGlobalId,

                Activity = Name,
                Code = code,
                Message = message
            };

            Messages.Add(validationMessage);

            return validationMessage;
        }

        /// <summary>
        /// Created once and shared through this static field; it holds no entries and no artifact
        /// data.
        /// </summary>
        public static ArtifactInstallerValidationResult Success = new ArtifactInstallerValidationResult();
    }
}
