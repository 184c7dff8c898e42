/*
 * Context passed to activity handlers: filesystems by name and parameter values, with lookup and
 * existence checks by parameter name.
 */
using VELVERO.BrameLia.Pipes.Filesystem;
using System.Collections.Generic;
using System.Dynamic;

namespace VELVERO.BrameLia.Pipes
{
  public interface IPipeRunContext
  {
    Dictionary<string, IFilesystem> Filesystems { get; set; }
    List<ParameterValue> Parameters { get; set; }

    ParameterValue GetParameter(string name);
    bool HasParameter(string name);
  }
}
