using System.Collections.Generic;
using VELVERO.BrameLia.Server.Domain.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VELVERO.BrameLia.Server.Engine.Results
{
    public class MigrationInfo
    {
        public MigrationInfo()
        {
            Messages = new List<MigrationMessage>();
        }

        /// <summary>
        /// Model information as of model analyzed.
        /// </summary>
        public ModelInfo ModelInfo { get; set; }
        
        /// <summary>
        /// Collection of messages.
        /// </summary>
        public List<MigrationMessage> Messages { get; set; }
    }

    public class MigrationMessage
    {
        /// <summary>
        /// Indicate the intended type of the subject.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public SubjectType SubjectType { get; set; }

        /// <summary>
        /// The ID value of the subject.
        /// </summary>
        public string SubjectId { get; set; }

        /// <summary>
        /// The Name value of the subject.
        /// </summary>
        public string SubjectName { get; set; }

        /// <summary>
        /// Indicate the intended type of the parent subject.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public SubjectType ParentSubjectType { get; set; }

        /// <summary>
        /// The ID value of the parent subject.
        /// </summary>
        public string ParentSubjectId { get; set; }

        /// <summary>
        /// The Message name assigned for this specific message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// A detail of the message.
        /// </summary>
        public string Details { get; set; }

        /// <summary>
        /// Property set for complex messages on the subject.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Defines the type of the message (Debug / Info / Error / Warning)
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public MessageType MessageType { get; set; }

        /// <summary>
        /// Define the migration message specific type for the error.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public MigrationMessageType MigrationMessageType { get; set; }
    }
}
