/*
 * Defines the JSON shape of a dynamic probe and builds it from two domain records. The general
 * probe record supplies the inherited identity fields, and the dynamic probe record supplies the
 * query settings. The Newtonsoft attributes decide which keys must appear when JSON is read, and
 * Range adds a bound that applies under data-annotation validation.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain.Model.V200
{
    public class DynamicProbe : Probe
    {
        /// <summary>
        /// Required.Always makes deserialization fail when the key is missing or null; Range
        /// rejects zero or negative ids, but only when data-annotation validation is run.
        /// </summary>
        [JsonProperty("DatasourceId", Required = Required.Always)]
        [Range(1, int.MaxValue)]
        public int DatasourceId { get; set; }

        [JsonProperty("Query", Required = Required.Always)]
        public string Query { get; set; }

        [JsonProperty("QueryTimeout", Required = Required.Always)]
        public int QueryTimeout { get; set; }

        [JsonProperty("Extraction", Required = Required.Always)]
        public string Extraction { get; set; }

        /// <summary>
        /// AllowNull still requires the key to be present, but accepts a null value.
        /// </summary>
        [JsonProperty("Column", Required = Required.AllowNull)]
        public string Column { get; set; }

        [JsonProperty("Function", Required = Required.AllowNull)]
        public string Function { get; set; }

        [JsonProperty("Filter", Required = Required.AllowNull)]
        public string Filter { get; set; }

        [JsonProperty("IdentityColumn", Required = Required.AllowNull)]
        public string IdentityColumn { get; set; }

        /// <summary>
        /// Copies the fields one by one; Type is upper-cased, so a domain type of "dynamic" is
        /// written as "DYNAMIC".
        /// </summary>
        public static DynamicProbe FromDomainObject(Domain.Probe probe, Domain.DynamicProbe dynamicProbe)
        {
            try
            {
                return new DynamicProbe
                {
                    Id = probe.ProbeId,
                    GlobalId = probe.GlobalId,
                    Name = probe.Name,
                    CreatedAt = probe.CreatedAt,
                    Description = probe.Description,
                    IsActive = probe.IsActive,
                    Type = probe.Type.ToUpper(),
                    Number = probe.Number,
                    DatasourceId = dynamicProbe.DatasourceId,
                    Query = dynamicProbe.Query,
                    QueryTimeout = dynamicProbe.QueryTimeout,
                    Extraction = dynamicProbe.ExtractionString,
                    Column = dynamicProbe.Column,
                    Function = dynamicProbe.Function,
                    Filter = dynamicProbe.Filter,
                    IdentityColumn = dynamicProbe.IdentityColumn
                };
            }
            catch (Exception e)
            {
                // Any failure during the copy, such as a null Type or a null dynamicProbe, is
                // rethrown with the probe id in the message and the original error as the inner
                // exception.
                throw new Exception(
                    $"An unhandled exception occured when converting dynamic Probe #{probe.ProbeId} domain-object to migration-object.",
                    e);
            }
            
        }
    }
}
