using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Datasources.SAP.Queries
{
    /// <summary>
    /// A class that extends the basic SapQuery-class with a list of available parameters.
    /// </summary>
    /// <seealso cref="VELVERO.BrameLia.Server.Engine.Datasources.SAP.Queries.SapQuery" />
    public class SapQueryInfo : SapQuery
    {
        /// <summary>
        /// Gets or sets the list of available parameters.
        /// </summary>
        /// <value>
        /// The parameters.
        /// </value>
        public List<SapQueryParameterInfo> Parameters { get; set; }

        public List<SapQueryFieldInfo> Fields { get; set; }
    }

    public class SapQueryFieldInfo
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }
}
