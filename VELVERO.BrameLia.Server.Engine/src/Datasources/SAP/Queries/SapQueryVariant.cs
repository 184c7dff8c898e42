namespace VELVERO.BrameLia.Server.Engine.Datasources.SAP.Queries
{
    /// <summary>
    /// A class representing a variant of a SAP-Query.
    /// </summary>
    public class SapQueryVariant
    {
        /// <summary>
        /// Gets or sets the name of the SAP-Query-Variant.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a description of the SAP-Query-Variant.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description { get; set; }
    }
}
