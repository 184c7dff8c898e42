/*
 * Defines the JSON form of a parameter list and converts a domain parameter list to it, turning
 * each field and item into JSON form through their own FromDomainObject methods. Id must be at
 * least 1 under data-annotation validation, and Code, Name, Fields and Items must be present when
 * JSON is read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain.Model.V200
{
    public class ParameterList
    {
        [JsonProperty("Id", Required = Required.Always)]
        [Range(1, int.MaxValue)]
        public int Id { get; set; }

        [JsonProperty("GlobalId", Required = Required.AllowNull)]
        public string GlobalId { get; set; }

        [JsonProperty("Code", Required = Required.Always)]
        public string Code { get; set; }

        [JsonProperty("Name", Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty("Description", Required = Required.AllowNull)]
        public string Description { get; set; }

        /// <summary>
        /// CreatedAt is a non-nullable DateTime, so a JSON null cannot be stored in it;
        /// NullValueHandling.Ignore skips such a null and leaves the default value.
        /// </summary>
        [JsonProperty("CreatedAt", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        [DataType(DataType.DateTime)]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("Fields", Required = Required.Always)]
        public List<ParameterListField> Fields { get; set; }

        [JsonProperty("Items", Required = Required.Always)]
        public List<ParameterListItem> Items { get; set; }

        public static ParameterList FromDomainObject(Domain.ParameterList domainObject)
        {
            // Fields and Items start as empty lists and are replaced only when the domain
            // collections exist. A domain list with null Fields therefore still gives an empty
            // Fields list, which serializes as [] and meets Required.Always.
            var result = new ParameterList
            {
                Id = domainObject.ParameterListId,
                GlobalId = domainObject.GlobalId,
                Code = domainObject.Code,
                Name = domainObject.Name,
                Description = domainObject.Description,
                CreatedAt = domainObject.CreatedAt,
                Fields = new List<ParameterListField>(),
                Items = new List<ParameterListItem>()
            };

            if (domainObject.Fields != null)
            {
                result.Fields = domainObject.Fields.Select(f => ParameterListField.FromDomainObject(f)).ToList();
            }

            if (domainObject.Items != null)
            {
                result.Items = domainObject.Items.Select(i => ParameterListItem.FromDomainObject(i)).ToList();
            }

            return result;
        }
    }
}
