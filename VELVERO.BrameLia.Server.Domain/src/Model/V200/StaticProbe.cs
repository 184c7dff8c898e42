/*
 * Extends the Probe transfer shape with the fixed values a static probe holds, one nullable slot
 * for each kind of value. FromDomainObject builds it from two domain rows: the shared Probe row
 * and its StaticProbe detail row.
 */
using System;
using System.ComponentModel.DataAnnotations;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain.Model.V200
{
    public class StaticProbe : Probe
    {
        [JsonProperty(Required = Required.AllowNull)]
        public string ValueString { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public bool? ValueBoolean { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public decimal? ValueNumeric { get; set; }

        [DataType(DataType.DateTime)]
        [JsonProperty(Required = Required.AllowNull)]
        public DateTime? ValueDateTime { get; set; }

        /// <summary>
        /// Takes the common fields from probe and the value fields from staticProbe, and both must
        /// be non-null since each is dereferenced. Type is upper-cased, so a stored type of
        /// "static" comes out as "STATIC", the casing Test.FromDomainObject switches on.
        /// </summary>
        public static StaticProbe FromDomainObject(VELVERO.BrameLia.Server.Domain.Probe probe,
            VELVERO.BrameLia.Server.Domain.StaticProbe staticProbe)
        {
            return new StaticProbe()
            {
                Id = probe.ProbeId,
                GlobalId = probe.GlobalId,
                Name = probe.Name,
                CreatedAt = probe.CreatedAt,
                
                Description = probe.Description ?? "",
                IsActive = probe.IsActive,
                Type = probe.Type.ToUpper(),
                Number = probe.Number,
                
                ValueBoolean = staticProbe.ValueBoolean,
                ValueDateTime = staticProbe.ValueDateTime,
                ValueNumeric = staticProbe.ValueNumeric,
                ValueString = staticProbe.ValueString
            };
        }
    }
}
