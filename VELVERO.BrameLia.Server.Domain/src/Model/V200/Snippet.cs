/*
 * Export and import shape of a snippet in the V200 model; FromDomainObject fills it from the
 * database entity and carries the category only as its id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain.Model.V200
{
    public class Snippet
    {
        [Range(minimum: 1, maximum: int.MaxValue)]
        [JsonProperty(Required = Required.Always)]
        public int Id { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string GlobalId { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Code { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string Description { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string Body { get; set; }

        [JsonProperty(Required = Required.Always)]
        public int SnippetCategoryId { get; set; }

        /// <summary>
        /// A JSON null for CreatedAt is skipped on reading, which leaves default(DateTime).
        /// </summary>
        [DataType(DataType.DateTime)]
        [JsonProperty(Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// A null Description or Body becomes "", so the export writes empty strings rather than
        /// nulls; GlobalId is copied as it is and may stay null.
        /// </summary>
        public static Snippet FromDomainObject(VELVERO.BrameLia.Server.Domain.Snippet domainObject)
        {
            return new Snippet
            {
                Id = domainObject.SnippetId,
                GlobalId = domainObject.GlobalId,
                Code = domainObject.Code,
                Name = domainObject.Name,
                Description = domainObject.Description ?? "",
                Body = domainObject.Body ?? "",
                CreatedAt = domainObject.CreatedAt,
                SnippetCategoryId = domainObject.SnippetCategoryId
            };
        }
    }
}
