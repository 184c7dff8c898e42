using VELVERO.BrameLia.Data;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Domain;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Methods.Implementations.TestRules
{
    using Data = VELVERO.BrameLia.Data.Data;

    /// <summary>
    /// Hinweis: Die Properties im Global-Object müssen öffentlich sein, weil innerhalb der Scripte darauf zugegriffen wird!
    /// </summary>
    public class ProbeBoundScriptGlobals : ExecuteScriptGlobalBase
    {
        /// <summary>
        /// Nicht löschen, wird innerhalb des Scriptes verwendet!
        /// </summary>
        /// <example>
        /// var d = Data("REPLCODE");
        /// var status = d.Int > 0;
        /// return status;
        /// </example>
        public CellsCollection _data { get; set; }

        public Data Data(string columnName)
        {
            return _data[columnName];
        }

        public Data Data(int columnIndex)
        {
            return _data[columnIndex];
        }

        public Data Data()
        {
            return _data[0];
        }

        public Dictionary<string, object> _variables { get; set; } = new Dictionary<string, object>();
    }
}
