using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

// ReSharper disable once CheckNamespace
namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Provides the <see cref="TestParameter" />
    /// </summary>
    [Table("Parameters", Schema = "dbo")]
    public class TestParameter
    {
        /// <summary>
        /// <see cref="TestParameter" /> unique identifier.
        /// </summary>
        /// <value>The parameter unique identifier.</value>
        [Key]
        [DatabaseGenerated( DatabaseGeneratedOption.Identity )]
        public int ParameterId { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="Test" />.
        /// </summary>
        /// <value>The <see cref="Test" />.</value>
        [JsonIgnore]
        public virtual Test Test { get; set; }

        /// <summary>
        /// The test the <see cref="TestParameter" /> is used in.
        /// </summary>
        /// <value>The <see cref="Test" /> unique identifier.</value>
        [ForeignKey(nameof(Test))]
        public int TestId { get; set; }

        /// <summary>
        /// The unique identifier of the method <see cref="TestParameter" />. This
        /// is the value to be passed to the test execution.
        /// </summary>
        /// <value>The method parameter unique identifier.</value>
        [Required]
        public Guid MethodParameterId { get; set; }

        /// <summary>
        /// Gets or sets the value of the <see cref="TestParameter" /> in case of
        /// <see cref="MethodParameterDataType.Numeric" />
        /// </summary>
        /// <value>The numeric value.</value>
        public decimal? ValueNumeric { get; set; }

        /// <summary>
        /// Gets or sets the value of the <see cref="TestParameter" /> in case of
        /// <see cref="MethodParameterDataType.String" />
        /// </summary>
        /// <value>The string value.</value>
        public string ValueString { get; set; }
    }
}
