/*
 * Maps a test parameter between its domain form and its JSON form. ToParameter and
 * FromDomainObject copy the same four values in opposite directions, so a round trip keeps them
 * unchanged.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain.Model.V200
{
    public class Parameter
    {
        [JsonProperty("Id", Required = Required.Always)]
        [Range(1, int.MaxValue)]
        public int Id { get; set; }

        [JsonProperty("MethodParameterId", Required = Required.Always)]
        public Guid MethodParameterId { get; set; }

        /// <summary>
        /// These two values have no JsonProperty attribute, so they are optional and may be absent
        /// or null in the JSON; nothing here requires exactly one of them to be set.
        /// </summary>
        public decimal? ValueNumeric { get; set; }

        public string ValueString { get; set; }

        public TestParameter ToParameter()
        {
            return new TestParameter
            {
                ParameterId = Id,
                MethodParameterId = MethodParameterId,
                ValueNumeric = ValueNumeric,
                ValueString = ValueString
            };
        }

        public static Parameter FromDomainObject(TestParameter domainObject)
        {
            return new Parameter
            {
                Id = domainObject.ParameterId,
                MethodParameterId = domainObject.MethodParameterId,
                ValueNumeric = domainObject.ValueNumeric,
                ValueString = domainObject.ValueString
            };
        }
    }
}
