/*
 * Contract for storing pipe runs and processes, listing the processes of a run, and removing a
 * process.
 */
using VELVERO.BrameLia.Pipes.Activities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Pipes
{
  public interface IPersistenceProvider
  {
    Task PersistPipeRunAsync(PipeRun pipeRun);

    Task PersistPipeProcessAsync(PipeProcess pipeProcess);

    Task<List<PipeProcess>> GetPipeProcessesOfPipeRunAsync(PipeRun pipeRun);

    Task DropPipeProcessAsync(PipeProcess pipeProcess);
  }
}
