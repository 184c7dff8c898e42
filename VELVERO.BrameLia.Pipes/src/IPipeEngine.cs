/*
 * Contract of the engine: build a pipe from YAML bytes, then validate or run it with optional
 * parameter values and filesystems keyed by name, the name that file lookups take from before
 * their first colon.
 */
using VELVERO.BrameLia.Pipes.Activities;
using VELVERO.BrameLia.Pipes.Filesystem;
using VELVERO.BrameLia.Pipes.Validation;
using System.Collections.Generic;
using System.Threading.Tasks;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace VELVERO.BrameLia.Pipes
{
  public interface IPipeEngine
  {
    Task<Pipe> BuildPipeFromYamlAsync(byte[] yamlData);
    Task<PipeRun> RunPipeAsync(Pipe pipe, List<ParameterValue> parameters = null, Dictionary<string, IFilesystem> filesystems = null);
    Task<PipeValidationResult> ValidatePipeAsync(Pipe pipe, List<ParameterValue> parameters = null, Dictionary<string, IFilesystem> filesystems = null);
  }
}
