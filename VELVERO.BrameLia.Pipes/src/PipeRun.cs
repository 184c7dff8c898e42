/*
 * One execution of a pipe, holding a fresh id, the pipe, its root process and a state that starts
 * as New.
 */
using System;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Pipes
{
    public class PipeRun
    {
        public PipeRun(Pipe pipe)
        {
            PipeRunId = Guid.NewGuid();
            Pipe = pipe;
            State = PipeProcessState.New;
        }

        public Guid PipeRunId { get; set; }
        public Pipe Pipe { get; set; }
        public PipeProcess RootProcess { get; set; }
        public PipeProcessState State { get; set; }

        /// <summary>
        /// With no root process the state is reset to New. Otherwise the root evaluates first, and
        /// its state is copied here and returned.
        /// </summary>
        public async Task<PipeProcessState> EvaluateAndSetStateAsync()
        {
            if (RootProcess == null)
            {
                State = PipeProcessState.New;
            }
            else
            {
                await RootProcess.EvaluateAndSetStateAsync();

                State = RootProcess.State;
            }

            return State;
        }
    }
}
