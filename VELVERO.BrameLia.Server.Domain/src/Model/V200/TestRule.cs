using System;
using System.ComponentModel.DataAnnotations;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain.Model.V200
{
    public class TestRule
    {
        [Range(minimum: 1, maximum: int.MaxValue)]
        [JsonProperty(Required = Required.Always)]
        public int Id { get; set; }

        /// <summary>
        /// Links the rule to its test, and Test.FromDomainObject groups rules by this value.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public int TestId { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string GlobalId { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Description { get; set; }

        [JsonProperty(Required = Required.Always)]
        public bool IsActive { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string Imports { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string PreExecuteScript { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Script { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string PostExecuteScript { get; set; }

        /// <summary>
        /// Nullable, so a rule that is not bound to a probe carries null here.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public int? BoundToProbeId { get; set; }

        [JsonProperty(Required = Required.Always)]
        public decimal FaultTolerance { get; set; }

        /// <summary>
        /// Range limits the integer to 1 or 2 only when DataAnnotations validation runs, since
        /// Json.NET deserialization itself accepts any int.
        /// </summary>
        [Range(minimum: 1, maximum: 2)]
        [JsonProperty(Required = Required.Always)]
        public int FaultToleranceType { get; set; }
        
        [DataType(DataType.DateTime)]
        [JsonProperty(Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Copies fields one to one, renames TestRuleId to Id and casts FaultToleranceType to its
        /// integer value. Description is copied as it is, without a null-to-empty substitution.
        /// </summary>
        public static TestRule FromDomainObject(VELVERO.BrameLia.Server.Domain.TestRule domainObject)
        {
            return new TestRule()
            {
                Id = domainObject.TestRuleId,
                TestId = domainObject.TestId,
                GlobalId = domainObject.GlobalId,
                Name = domainObject.Name,
                Description = domainObject.Description,
                IsActive = domainObject.IsActive,
                Imports = domainObject.Imports,
                PreExecuteScript = domainObject.PreExecuteScript,
                Script = domainObject.Script,
                PostExecuteScript = domainObject.PostExecuteScript,
                BoundToProbeId = domainObject.BoundToProbeId,
                FaultTolerance = domainObject.FaultTolerance,
                FaultToleranceType = (int)domainObject.FaultToleranceType,
                CreatedAt = domainObject.CreatedAt
            };
        }

        /// <summary>
        /// Builds a new domain rule from this object and restores Id as TestRuleId. The integer
        /// cast back to the FaultToleranceType enum does no range check, so a value outside the
        /// enum's members, such as 3, still becomes an enum value. IsDeleted is always set to
        /// false, so every rule brought in this way is live.
        /// </summary>
        public VELVERO.BrameLia.Server.Domain.TestRule ToDomainObject()
        {
            return new Server.Domain.TestRule()
            {
                TestRuleId = Id,
                TestId = TestId,
                Name = Name,
                Description = Description,
                GlobalId = GlobalId,
                IsActive = IsActive,
                Imports = Imports,
                PreExecuteScript = PreExecuteScript,
                Script = Script,
                PostExecuteScript = PostExecuteScript,
                BoundToProbeId = BoundToProbeId,
                FaultTolerance = FaultTolerance,
                FaultToleranceType = (FaultToleranceType)FaultToleranceType,
                CreatedAt = CreatedAt,
                IsDeleted = false
            };
        }
    }
}
