/*
 * Builds the JSON shape of a test, bundling the test's own fields with its parameters, probes and
 * rules. FromDomainObject receives the test together with flat lists of probes, probe detail rows
 * and rules that may belong to many tests. It picks out the rows whose TestId matches this test
 * and converts each through the factory of the matching type. A failure during that conversion is
 * rethrown with the test's id in the message.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System;
using System.Linq;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model;

namespace VELVERO.BrameLia.Server.Domain.Model.V200
{
    public class Test
    {
        [Range(minimum: 1, maximum: int.MaxValue)]
        [JsonProperty(Required = Required.Always)]
        public int Id { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string GlobalId { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Description { get; set; }

        [JsonProperty(Required = Required.Always)]
        public bool IsActive { get; set; }
        
        [JsonProperty(Required = Required.Always)]
        public bool IsTemplate { get; set; }
        
        [JsonProperty(Required = Required.AllowNull)]
        public string DocumentationUrl { get; set; }
        
        [JsonProperty(Required = Required.Always)]
        public string Status { get; set; }
        
        [DataType(DataType.DateTime)]
        [JsonProperty(Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public DateTime CreatedAt { get; set; }

        [JsonProperty(Required = Required.Always)]
        public Guid MethodId { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Script { get; set; }

        /// <summary>
        /// The only list allowed to be null; it stays null when the domain test has no parameter
        /// collection.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public List<Parameter> Parameters { get; set; }

        [JsonProperty(Required = Required.Always)]
        public List<Probe> Probes { get; set; }

        [JsonProperty(Required = Required.Always)]
        public List<TestRule> Rules { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Tags { get; set; }

        [JsonProperty(Required = Required.Always)]
        public int IssueProcessing { get; set; }

        public static Test FromDomainObject(VELVERO.BrameLia.Server.Domain.Test domainObject,
            List<VELVERO.BrameLia.Server.Domain.Probe> probes, List<VELVERO.BrameLia.Server.Domain.DynamicProbe> dynamicProbes,
            List<VELVERO.BrameLia.Server.Domain.StaticProbe> staticProbes,
            List<VELVERO.BrameLia.Server.Domain.TestRule> testRules)
        {
            // ToList runs the LINQ queries inside this block, so errors raised while mapping
            // probes or rules reach the catch below, including the unknown-type exception.
            try
            {
                // IssueProcessing is stored as the integer value of its enum. Probes and Rules
                // come out as empty lists, not null, when no row matches the test's id.
                return new Test
                {
                    Id = domainObject.TestId,
                    GlobalId = domainObject.GlobalId,
                    IsTemplate = domainObject.IsTemplate,
                    Name = domainObject.Name,
                    Description = domainObject.Description ?? "",
                    DocumentationUrl = domainObject.DocumentationUrl,
                    Tags = domainObject.Tags,
                    IssueProcessing = (int)domainObject.IssueProcessing,
                    MethodId = domainObject.MethodId,
                    Status = domainObject.Status,
                    Script = domainObject.ControlScript,
                    Parameters = domainObject.Parameters?.Select(p => Parameter.FromDomainObject(p)).ToList(),
                    IsActive = domainObject.IsActive,
                    CreatedAt = domainObject.CreatedAt,
                    Probes = probes.Where(p => p.TestId.Equals(domainObject.TestId)).Select<VELVERO.BrameLia.Server.Domain.Probe, Probe>(p =>
                        {
                            // The type is compared upper-cased, so "Static", "static" and "STATIC"
                            // all pick the static branch.
                            switch (p.Type.ToUpper())
                            {
                                case "DYNAMIC":
                                    // Looks up the detail row by ProbeId, and if none matches,
                                    // null is passed on to the factory.
                                    var dynamicProbe = dynamicProbes.FirstOrDefault(dp => dp.ProbeId.Equals(p.ProbeId));
                                    return DynamicProbe.FromDomainObject(p, dynamicProbe);
                                case "STATIC":
                                    // If no static row matches, staticProbe is null and
                                    // StaticProbe.FromDomainObject throws when it reads the
                                    // values, which the catch below wraps.
                                    var staticProbe = staticProbes.FirstOrDefault(sp => sp.ProbeId.Equals(p.ProbeId));
                                    return StaticProbe.FromDomainObject(p, staticProbe);
                                default:
                                    // Any other type stops the conversion of the whole test rather
                                    // than skipping the probe.
                                    throw new Exception("An unknown probe-type of '" + p.Type + "' was detected!");
                            }
                        }
                    ).ToList(),
                    Rules = testRules.Where(tr => tr.TestId.Equals(domainObject.TestId))
                        .Select(tr => TestRule.FromDomainObject(tr)).ToList()
                };
            }
            catch (Exception exception)
            {
                // Keeps the original exception as InnerException, so for a test with TestId 7 the
                // message names Test #7 while the cause stays available.
                throw new Exception(
                    $"An unhandled exception occured when converting Test #{domainObject.TestId} domain-object to migration-object.",
                    exception);
            }
        }
    }
}
