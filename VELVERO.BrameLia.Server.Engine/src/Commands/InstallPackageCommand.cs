using System.Collections.Generic;
using VELVERO.BrameLia.Pipes;

namespace VELVERO.BrameLia.Server.Engine.Commands
{
    /// <summary>
    /// Installs an imported package with the given parameter values.
    /// </summary>
    public class InstallPackageCommand : CommandBase
    {
        public int PackageId { get; set; }

        public List<ParameterValue> Parameters { get; set; }
    }
}
