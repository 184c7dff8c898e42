using Serilog;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Logging
{
    public class LogEngine : ILogEngine, IDisposable
    {
        private static ConcurrentQueue<LogEvent> logMemory = new ConcurrentQueue<LogEvent>();

        private System.Timers.Timer timerCleanup;
        private int cleanupLevel = 1000;

        public LogEngine()
        {
            initialize();
        }

        public void Dispose()
        {
            teardown();
        }

        private void initialize()
        {
            timerCleanup = new System.Timers.Timer();
            timerCleanup.Interval = 10000;
            timerCleanup.Elapsed += timerCleanup_Elapsed;
            timerCleanup.Start();
        }

        private void teardown()
        {
            timerCleanup.Stop();
        }

        public static void AddLogEvent(LogEvent logEvent)
        {
            logMemory.Enqueue(logEvent);
        }

        /// <summary>
        /// List log events held in memory.
        /// Optional filtering: sourceContext, with a trailing * wildcard allowed; string comparison is case-sensitive
        /// Warning : this method will load all the necessary log events in memory; hence, when using this method with high frequency, be sure to limit the count parameter as low as possible
        /// </summary>
        public Task<List<LogEvent>> ListLogEventsAsync(
            string sourceContext = null, // eg ConnectionsController
            List<LogEventLevel> levels = null, // allowed levels
            int count = 25 /* how many to fetch */)
        {
            return Task.Factory.StartNew(() =>
            {
                var query = logMemory.AsQueryable();

                // filter by levels
                if(levels != null)
                {
                    query = query.Where(le => levels.Contains(le.Level));
                }

                if (!string.IsNullOrWhiteSpace(sourceContext)) // filter by source context
                {
                    if (sourceContext.EndsWith("*"))
                    {
                        // we support the * wildcard
                        var regexString = Regex.Escape(sourceContext); // escape the special characters
                        regexString = regexString.Replace("\\*", ".*");
                        regexString = $"^{regexString}$"; // beginning and end of line
                        var regex = new Regex(regexString);
                        query = query.Where(le => le.Properties.Keys.Contains("SourceContext") && regex.IsMatch(((ScalarValue)le.Properties["SourceContext"]).Value.ToString()));
                    }
                    else
                    {
                        // simple string comparison
                        query = query.Where(le => le.Properties.Keys.Contains("SourceContext") && ((ScalarValue)le.Properties["SourceContext"]).Value.ToString() == sourceContext);
                    }
                }
                
                return query.Take(count).ToList();
            });
        }

        private void timerCleanup_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            while (logMemory.Count > cleanupLevel)
            {
                LogEvent logEvent;
                logMemory.TryDequeue(out logEvent);
            }
        }
    }
}
