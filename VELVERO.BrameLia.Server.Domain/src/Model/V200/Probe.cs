/*
 * Export and import shape of a probe in the V200 model, with Type limited to DYNAMIC or STATIC and
 * an Id of at least 1.
 */
using System;
using System.ComponentModel.DataAnnotations;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain.Model.V200
{
    public class Probe
    {
        [Range(minimum: 1, maximum: int.MaxValue)]
        [JsonProperty(Required = Required.Always)]
        public int Id { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string GlobalId { get; set; }

        [RegularExpression("^(DYNAMIC|STATIC)$")]
        [JsonProperty(Required = Required.Always)]
        public string Type { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string Name { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Description { get; set; }

        [JsonProperty(Required = Required.Always)]
        public bool IsActive { get; set; }

        /// <summary>
        /// CreatedAt must appear in the JSON but may be null; a null is skipped on reading, which
        /// leaves default(DateTime).
        /// </summary>
        [DataType(DataType.DateTime)]
        [JsonProperty(Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public DateTime CreatedAt { get; set; }

        [JsonProperty(Required = Required.Always)]
        public int Number { get; set; }

        /// <summary>
        /// Returns a new Probe holding the same values, so changes made to the copy leave this
        /// instance untouched.
        /// </summary>
        public Probe ToProbe()
        {
            return new Probe
            {
                CreatedAt = CreatedAt,
                Description = Description,
                Id = Id,
                IsActive = IsActive,
                Type = Type,
                Number = Number,
                Name = Name,
                GlobalId = GlobalId
            };
        }
    }
}
