/*
 * Adds a Memory() option to Serilog's sink configuration that registers a new MemorySink, so
 * logged events reach LogEngine's in-memory queue.
 */
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using System;

namespace VELVERO.BrameLia.Server.Engine.Logging
{
    public static class MemorySinkConfigurationExtension
    {
        public static LoggerConfiguration Memory(this LoggerSinkConfiguration sinkConfiguration,
            LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum,
            LoggingLevelSwitch levelSwitch = null)
        {
            return configureMemory(sinkConfiguration.Sink, restrictedToMinimumLevel, levelSwitch);
        }

        /// <summary>
        /// Receives the sink-registration method as a delegate and passes the level restriction and
        /// optional switch through unchanged; each call creates its own MemorySink, yet all of them
        /// feed the one static queue.
        /// </summary>
        private static LoggerConfiguration configureMemory(this Func<ILogEventSink, LogEventLevel,
             LoggingLevelSwitch, LoggerConfiguration> addSink,
            LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum,
            LoggingLevelSwitch levelSwitch = null)
        {
            var memorySink = new MemorySink();
            return addSink(memorySink, restrictedToMinimumLevel, levelSwitch);
        }
    }
}
