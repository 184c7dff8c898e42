/*
 * Declares a query for Serilog log events, filterable by source context and levels, with a default
 * count of 25.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Serilog.Events;

namespace VELVERO.BrameLia.Server.Engine.Logging
{
    public interface ILogEngine
    {
        Task<List<LogEvent>> ListLogEventsAsync(string sourceContext = null, List<LogEventLevel> levels = null, int count = 25);
    }
}
