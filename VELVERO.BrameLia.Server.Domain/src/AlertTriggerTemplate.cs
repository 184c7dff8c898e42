using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VELVERO.BrameLia.Server.Domain
{
    public class AlertTriggerTemplate
    {
        #region Table

        /// <summary>
        /// Unique Identifier for the template. Should be lower case and in dot separated kebab case (e.g. alert.template.fixed-value)
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string Script { get; set; }
        public bool IsCustomized { get; set; }
        public JObject Graph { get; set; }

        public JObject Defaults { get; set; }

        #endregion
    }
}
