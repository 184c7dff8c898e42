/*
 * Adds an enrichment option that plugs CallerEnricher into a logger configuration. With<T> creates
 * the enricher itself, so CallerEnricher needs a parameterless constructor, and the
 * LoggerConfiguration is returned for further chaining.
 */
using Serilog;
using Serilog.Configuration;

namespace VELVERO.BrameLia.Common.Logging
{
    /// <summary>
    ///     Provides extension methods to enrich Serilog logs with the calling Method.
    /// </summary>
    public static class LoggerCallerEnrichmentConfiguration
    {
        /// <summary>
        ///     Enriches log events with caller info
        /// </summary>
        /// <param name="enrichmentConfiguration"></param>
        public static LoggerConfiguration WithCaller(this LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            return enrichmentConfiguration.With<CallerEnricher>();
        }
    }
}
