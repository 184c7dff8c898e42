using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;
using VELVERO.BrameLia.Common;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Class TestResult.
    /// </summary>
    [Table("TestResults", Schema = "dbo")]
    public class TestResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TestResult"/> class.
        /// </summary>
        public TestResult()
        {
            this.ProbeValues = new HashSet<ProbeValue>();
            this.ParameterValues = new HashSet<TestResultParameterValue>();

            this.Defects = new HashSet<TestResultDefect>();
            this.DefectStats = new HashSet<TestResultDefectStats>();
        }

        /// <summary>
        /// Gets or sets the test result unique identifier.
        /// </summary>
        /// <value>The test result unique identifier.</value>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long TestResultId { get; set; }

        /// <summary>
        /// Gets or sets the test unique identifier.
        /// </summary>
        /// <value>The test unique identifier.</value>
        public int TestId { get; set; }

        /// <summary>
        /// Gets or sets the test.
        /// </summary>
        /// <value>The test.</value>
        [JsonIgnore]
        public Test Test { get; set; }

        /// <summary>
        /// Gets or sets the run unique identifier.
        /// </summary>
        /// <value>The run unique identifier.</value>
        public long RunId { get; set; }

        /// <summary>
        /// Gets or sets the run.
        /// </summary>
        /// <value>The run.</value>
        [JsonIgnore]
        public Run Run { get; set; }

        /// <summary>
        /// Gets or sets the execution sequence.
        /// </summary>
        /// <value>The execution sequence.</value>
        public int ExecutionSequence { get; set; }

        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        /// <value>The comment.</value>
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets the status unique identifier.
        /// </summary>
        /// <value>The status unique identifier.</value>
        [Column("TestResultStatusId")]
        public int StatusId { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>The status.</value>
        [JsonIgnore]
        [ForeignKey("StatusId")]
        public TestResultStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        [MaxLength( 1000 )]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the message unique identifier.
        /// </summary>
        /// <value>The message unique identifier.</value>
        public int? MessageId { get; set; }

        /// <summary>
        /// Gets or sets the exception.
        /// </summary>
        /// <value>The exception.</value>
        public string Exception { get; set; }

        /// <summary>
        /// Gets or sets the created at.
        /// </summary>
        /// <value>The created at.</value>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the probe values.
        /// </summary>
        /// <value>The probe values.</value>
        public ICollection<ProbeValue> ProbeValues { get; set; }

        /// <summary>
        /// Gets or sets the parameter values.
        /// </summary>
        /// <value>The parameter values.</value>
        public ICollection<TestResultParameterValue> ParameterValues { get; set; }

        /// <summary>
        /// Gets or sets the defects.
        /// </summary>
        /// <value>The defects.</value>
        public ICollection<TestResultDefect> Defects { get; set; }

        /// <summary>
        /// Gets or sets the defect stats.
        /// </summary>
        /// <value>The defect stats.</value>
        public ICollection<TestResultDefectStats> DefectStats { get; set; }

        /// <summary>
        /// Gets or sets the rule results.
        /// </summary>
        /// <value>The rule results.</value>
        public ICollection<TestRuleResult> RuleResults { get; set; }

        /// <summary>
        /// Gets or sets the issues.
        /// </summary>
        /// <value>The issues.</value>
        [JsonIgnore]
        public ICollection<IssueTestResult> Issues { get; set; }

        [Column("PayloadXml", TypeName="xml")]
        public string PayloadXmlString { get; set; }

        [NotMapped]
        /// <summary>
        /// Gets or sets the payload xml.
        /// </summary>
        /// <value>The payload xml.</value>
        public XDocument PayloadXml
        {
            get
            {                 
                if(string.IsNullOrWhiteSpace(PayloadXmlString)) return null;

                return XDocument.Parse(PayloadXmlString);
            }

            set
            {
                PayloadXmlString = value != null ? value.ToString() : null;
            }
        }

        public void SetPayloadAttachment(string key, object value)
        {
            string strValue = null;
            if (value is string) strValue = (string)value;
            else if (value is short) strValue = ((short)value).ToString();
            else if (value is int) strValue = ((int)value).ToString();
            else if (value is long) strValue = ((long)value).ToString();
            else if (ObjectExtensions.IsNumber(value)) strValue = Convert.ToDecimal(value).ToString();
            else if (value is DateTime) strValue = ((DateTime)value).ToString("o");
            else if (value is bool) strValue = ((bool)value).ToString();
            else strValue = Convert.ToString(value);

            var doc = PayloadXml;
            if(doc == null) doc = new XDocument();

            var attEl = doc.Element("Attachments");
            if(attEl == null)
            {
                attEl = new XElement("Attachments");
                doc.Add(attEl);
            }

            var el = attEl.Elements("Attachment").FirstOrDefault(a => (string)a.Attribute("name") == key);
            if(el == null)
            {
                el = new XElement("Attachment", new XAttribute("name", key));
                attEl.Add(el);
            }

            el.ReplaceNodes(new XCData(strValue));

            PayloadXml = doc;
        }
    }
}
