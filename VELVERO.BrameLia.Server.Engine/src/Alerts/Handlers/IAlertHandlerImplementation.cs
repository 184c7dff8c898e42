using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Licensing;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers
{
    /// <summary>
    /// Interface for a Alert-Handler.
    /// </summary>
    public interface IAlertHandlerImplementation
    {
        /// <summary>
        /// Gets the unique handler type identifier/name.
        /// </summary>
        string Identifier { get; }

        Feature RequiredFeature { get; }

        /// <summary>
        /// Handles the alert for the given event context.
        /// </summary>
        /// <param name="context">The event context.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task AlertAsync(Guid alertActionId, Alert alert, AlertHandler handler, AlertTrigger trigger, EventContext context, CancellationToken cancellationToken);

        Task<AlertHandlerValidationResult> ValidateAsync(Alert alert, AlertHandler handler, AlertTrigger trigger, CancellationToken cancellationToken);
    }
}
