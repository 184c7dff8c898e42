using VELVERO.BrameLia.Server.Engine.Results;

namespace VELVERO.BrameLia.Server.Engine.Commands
{
    /// <summary>
    /// Tests the connectivity of a datasource and keeps the outcome in <see cref="Result"/>.
    /// </summary>
    public class TestConnectivityCommand : CommandBase
    {
        public int DatasourceId { get; set; }

        public TestConnectivityResult Result { get; set; }
    }
}
