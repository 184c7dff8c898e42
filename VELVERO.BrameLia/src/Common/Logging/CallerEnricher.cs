/*
 * Adds a "Caller" property to each log event, naming the first stack frame whose declaring type is
 * neither in the Serilog assembly nor this enricher, written as "Namespace.Type.Method"; an
 * existing Caller property is kept.
 */
using System.Diagnostics;
using Serilog.Core;
using Serilog.Events;

namespace VELVERO.BrameLia.Common.Logging
{
    /// <summary>
    ///     Enriches log events with the first calling method outside of Serilog ("Caller").
    /// </summary>
    public class CallerEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            foreach (var frame in new StackTrace().GetFrames())
            {
                var method = frame.GetMethod();
                var type = method?.DeclaringType;
                // Frames with no method or no declaring type are skipped as well.
                if (type == null || type.Assembly == typeof(Serilog.Log).Assembly || type == typeof(CallerEnricher))
                {
                    continue;
                }

                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("Caller", $"{type.FullName}.{method.Name}"));
                return;
            }
        }
    }
}
