/*
 * Export and import shape of a suite in the V200 model, where the suite's tests appear only as a
 * list of test ids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain.Model.V200
{
    public class Suite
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

        [JsonProperty(Required = Required.AllowNull)]
        public string ControlScript { get; set; }

        [DataType(DataType.DateTime)]
        [JsonProperty(Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Required.Always means the list must be present and not null, while an empty array is
        /// accepted.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public List<int> Tests { get; set; }

        public static Suite FromDomainObject(VELVERO.BrameLia.Server.Domain.Suite domainObject,
            List<VELVERO.BrameLia.Server.Domain.SuiteTest> suiteTests)
        {
            // Picks the links of this suite from all the suite-test links given and keeps their
            // order, e.g. links (3,7), (3,9) and (4,7) for suite 3 give [7, 9]; no matching links
            // give an empty list.
            var suiteTestIds = suiteTests.Where(st => st.SuiteId.Equals(domainObject.SuiteId)).Select(st => st.TestId)
                .ToList();


            return new Suite()
            {
                Id = domainObject.SuiteId,
                GlobalId = domainObject.GlobalId,
                Name = domainObject.Name,
                Description = domainObject.Description ?? "",
                ControlScript = domainObject.ControlScript,
                CreatedAt = domainObject.CreatedAt,
                Tests = suiteTestIds
            };
        }
    }
}
