using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Class Test.
    /// </summary>
    [Table("Tests", Schema = "dbo")]
    public class Test
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Test" /> class.
        /// </summary>
        public Test()
        {
            Suites = new HashSet<SuiteTest>();
        }

        /// <summary>
        /// Gets or sets the test unique identifier.
        /// </summary>
        /// <value>The test unique identifier.</value>
        [Key]
        [DatabaseGenerated( DatabaseGeneratedOption.Identity )]
        public int TestId { get; set; }

        /// <summary>
        /// Gets or sets the global unique identifier.
        /// </summary>
        /// <value>The global unique identifier.</value>
        [MaxLength(100)]
        public string GlobalId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is template.
        /// </summary>
        /// <value><c>true</c> if this instance is template; otherwise, <c>false</c>.</value>
        [Required]
        public bool IsTemplate { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(500)]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the documentation URL.
        /// </summary>
        /// <value>The documentation URL.</value>
        [MaxLength(500)]
        public string DocumentationUrl { get; set; }

        /// <summary>
        /// Gets or sets the method.
        /// </summary>
        /// <value>The method.</value>
        [JsonIgnore]
        public Method Method { get; set; }

        /// <summary>
        /// Gets or sets the method unique identifier.
        /// </summary>
        /// <value>The method unique identifier.</value>
        [Required]
        [ForeignKey(nameof(Method))]
        public Guid MethodId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is active.
        /// </summary>
        /// <value><c>true</c> if this instance is active; otherwise, <c>false</c>.</value>
        public bool IsActive { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is deleted.
        /// </summary>
        /// <value><c>true</c> if this instance is deleted; otherwise, <c>false</c>.</value>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Gets or sets the deleted at datetime.
        /// </summary>
        /// <value>The deleted at.</value>
        public DateTime? DeletedAt { get; set; }

        /// <summary>
        /// Gets or sets the created at.
        /// </summary>
        /// <value>The created at.</value>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the suites.
        /// </summary>
        /// <value>The suites.</value>
        [JsonIgnore]
        public ICollection<SuiteTest> Suites { get; set; }

        /// <summary>
        /// Gets or sets the parameters.
        /// </summary>
        /// <value>The parameters.</value>
        public ICollection<TestParameter> Parameters { get; set; }

        /// <summary>
        /// Gets or sets the rules.
        /// </summary>
        /// <value>The rules.</value>
        public ICollection<TestRule> Rules { get; set; }

        /// <summary>
        /// Gets or sets the control script, the configuration script of the test.
        /// </summary>
        /// <value>The control script.</value>
        public string ControlScript { get; set; }

        /// <summary>
        /// Gets or sets the tags.
        /// </summary>
        /// <value>The tags.</value>
        public string Tags { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>The status.</value>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the issue processing.
        /// </summary>
        /// <value>The issue processing.</value>
        [JsonIgnore]
        [NotMapped]
        public IssueProcessingMode IssueProcessing { get; set; }

        /// <summary>
        /// Gets or sets the issue processing string.
        /// </summary>
        /// <value>The issue processing string.</value>
        [JsonProperty( "issueProcessing" )]
        [Column( "IssueProcessing" )]
        [Required]
        [MaxLength(100)]
        public string IssueProcessingString
        {
            get { return IssueProcessing.ToString().ToUpper(); }
            set { IssueProcessing = (IssueProcessingMode)Enum.Parse( typeof(IssueProcessingMode), value, true ); }
        }
    }
}
