/*
 * Defines the JSON shape of one field of a parameter list and builds it from the domain entity of
 * the same name through the static FromDomainObject factory. Json.NET enforces the JsonProperty
 * Required settings when it reads or writes the object. The Range checks take effect only when
 * DataAnnotations validation is run on it.
 */
using System.ComponentModel.DataAnnotations;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain.Model.V200
{
    public class ParameterListField
    {
        [Range(minimum: 1, maximum: int.MaxValue)]
        [JsonProperty(Required = Required.Always)]
        public int Id { get; set; }

        [Range(minimum: 1, maximum: int.MaxValue)]
        [JsonProperty(Required = Required.Always)]
        public int ParameterListId { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string Description { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string DataType { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string AllowedValues { get; set; }

        [JsonProperty(Required = Required.Always)]
        public int Sort { get; set; }

        /// <summary>
        /// Copies each domain value across one to one and renames ParameterListFieldId to Id. A
        /// null Description is turned into an empty string, so the output always carries a string
        /// there.
        /// </summary>
        public static ParameterListField FromDomainObject(VELVERO.BrameLia.Server.Domain.ParameterListField domainObject)
        {
            return new ParameterListField
            {
                Id = domainObject.ParameterListFieldId,
                ParameterListId = domainObject.ParameterListId,
                Name = domainObject.Name,
                Description = domainObject.Description ?? "",
                DataType = domainObject.DataType,
                AllowedValues = domainObject.AllowedValues,
                Sort = domainObject.Sort
            };
        }
    }
}
