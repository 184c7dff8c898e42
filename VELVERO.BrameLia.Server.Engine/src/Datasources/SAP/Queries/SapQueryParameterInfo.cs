namespace VELVERO.BrameLia.Server.Engine.Datasources.SAP.Queries
{
    /// <summary>
    /// A class representing an available parameter of a SAP-Query.
    /// </summary>
    public class SapQueryParameterInfo
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name of the parameter.
        /// </value>
        public string Name { get; set; }

        public string FieldName { get; set; }

        /// <summary>
        /// Gets or sets the description of the parameter.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets a boolean-value that indicates if the parameter is required or not.
        /// </summary>
        /// <value>
        /// True or false.
        /// </value>
        public bool Required { get; set; }
    }
}
