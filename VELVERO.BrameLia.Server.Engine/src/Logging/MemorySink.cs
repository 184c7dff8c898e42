/*
 * Serilog sink that forwards each emitted event into LogEngine's shared static queue.
 */
using Serilog.Core;
using Serilog.Events;

namespace VELVERO.BrameLia.Server.Engine.Logging
{
    public class MemorySink : ILogEventSink
    {
        public MemorySink() { }

        public void Emit(LogEvent logEvent)
        {
            LogEngine.AddLogEvent(logEvent);
        }
    }
}
