using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;

// ReSharper disable once CheckNamespace
namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Class SuiteTest.
    /// </summary>
    [Table("SuiteTests", Schema = "dbo")]
    public class SuiteTest
    {
        /// <summary>
        /// Gets or sets the suite unique identifier.
        /// </summary>
        /// <value>The suite unique identifier.</value>
        public int SuiteId { get; set; }

        /// <summary>
        /// Gets or sets the suite.
        /// </summary>
        /// <value>The suite.</value>
        public Suite Suite { get; set; }

        /// <summary>
        /// Gets or sets the test unique identifier.
        /// </summary>
        /// <value>The test unique identifier.</value>
        public int TestId { get; set; }

        /// <summary>
        /// Gets or sets the test.
        /// </summary>
        /// <value>The test.</value>
        public Test Test { get; set; }
    }
}
