using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Methods
{
    /// <summary>
    /// The IssueProcessingDefinition is a helper class that is used to determine whether the script
    /// is run at Header instance (i.e. Basic Assessment Information) or on Validation Result level.
    /// </summary>
    public class IssueProcessingDefinition
    {
        /// <summary>
        /// Use this property to determine whether the script is executed on header or 
        /// validation result level
        /// </summary>
        public IssueProcessingMode IssueProcessingMode { get; set; }
    }
}
