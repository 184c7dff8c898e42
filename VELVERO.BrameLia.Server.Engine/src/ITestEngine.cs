/*
 * Contract for running tests: checking connectivity of a datasource by id, executing a whole suite
 * or one test under a command id and run type, and taking a probe. TakeProbeMode selects where a
 * probe's rows are kept.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Results;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine
{
    public interface ITestEngine
    {
        Task<bool> CanTestConnectivityAsync(int datasourceId, CancellationToken cancellationToken = default);

        Task<TestConnectivityResult> TestConnectivityAsync(int datasourceId, CancellationToken cancellationToken = default);

        Task ExecuteSuiteAsync(int suiteId, RunTypeEnum runType, string commandId, CancellationToken cancellationToken = default);

        Task ExecuteTestAsync(int testId, RunTypeEnum runType, string commandId, CancellationToken cancellationToken = default);

        /// <summary>
        /// takeRows defaults to 10 rows.
        /// </summary>
        Task<TakeProbeResult> TakeProbeV3Async(int probeId, int takeRows = 10, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// IQueryEngine.TakeProbeAsync defaults to Permanent and also accepts a permanent storage URI.
    /// </summary>
    public enum TakeProbeMode
    {
        /// <summary>
        /// Permanente Abfrage, gespeichert in der Datenbank.
        /// </summary>
        Permanent = 0,

        /// <summary>
        /// Flüchtige Abfrage, temporäre Speicherung in einem temporären Storage.
        /// </summary>
        Transient = 1
    }
}
