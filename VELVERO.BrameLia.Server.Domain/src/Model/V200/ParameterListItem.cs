/*
 * Defines the JSON shape of one parameter-list item, with its data kept as a single string, and
 * fills it from the domain entity through FromDomainObject.
 */
using System.ComponentModel.DataAnnotations;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain.Model.V200
{
    public class ParameterListItem
    {
        [Range(minimum: 1, maximum: long.MaxValue)]
        [JsonProperty(Required = Required.Always)]
        public long Id { get; set; }

        [Range(minimum: 1, maximum: int.MaxValue)]
        [JsonProperty(Required = Required.Always)]
        public int ParameterListId { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string DataJson { get; set; }

        [JsonProperty(Required = Required.Always)]
        public bool IsActive { get; set; }

        [JsonProperty(Required = Required.Always)]
        public int Sort { get; set; }

        /// <summary>
        /// Maps ParameterListItemId to the 64-bit Id and copies the rest. A null DataJson becomes
        /// an empty string because the property is Required.Always, which does not accept null.
        /// </summary>
        public static ParameterListItem FromDomainObject(VELVERO.BrameLia.Server.Domain.ParameterListItem domainObject)
        {
            return new ParameterListItem
            {
                Id = domainObject.ParameterListItemId,
                ParameterListId = domainObject.ParameterListId,
                IsActive = domainObject.IsActive,
                DataJson = domainObject.DataJson ?? "",
                Sort = domainObject.Sort
            };
        }
    }
}
