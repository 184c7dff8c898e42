/*
 * Keeps runs and processes in memory, keyed by their ids. The dictionaries are static, so every
 * instance shares one store for the life of the process, and persisting an id again replaces the
 * earlier object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Pipes
{
    public class MemoryPersistenceProvider : IPersistenceProvider
    {
        private static readonly Dictionary<Guid, PipeRun> _PipeRuns = new Dictionary<Guid, PipeRun>();
        private static readonly Dictionary<Guid, PipeProcess> _PipeProcesses = new Dictionary<Guid, PipeProcess>();

        public Task PersistPipeRunAsync(PipeRun pipeRun)
        {
            _PipeRuns[pipeRun.PipeRunId] = pipeRun;
            return Task.CompletedTask;
        }

        public Task PersistPipeProcessAsync(PipeProcess pipeProcess)
        {
            _PipeProcesses[pipeProcess.PipeProcessId] = pipeProcess;
            return Task.CompletedTask;
        }

        public Task<List<PipeProcess>> GetPipeProcessesOfPipeRunAsync(PipeRun pipeRun)
        {
            // Matches processes to the run by PipeRunId rather than by reference. It returns a new
            // list, so callers can drop entries while looping over it.
            return Task.FromResult(_PipeProcesses.Values.Where(pr => pr.PipeRun.PipeRunId.Equals(pipeRun.PipeRunId)).ToList());
        }

        public Task DropPipeProcessAsync(PipeProcess pipeProcess)
        {
            if (_PipeProcesses.ContainsKey(pipeProcess.PipeProcessId))
            {
                _PipeProcesses.Remove(pipeProcess.PipeProcessId);
            }

            return Task.CompletedTask;
        }
    }
}
