namespace VELVERO.BrameLia.Server.Engine.Datasources.SAP.Queries
{
    /// <summary>
    /// A class representing a UserGroup of a SAP-Query.
    /// </summary>
    public class SapUserGroup
    {
        /// <summary>
        /// Gets or sets the name of the SAP-Query-UserGroup.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a description of the SAP-Query-UserGroup.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description { get; set; }
    }
}
