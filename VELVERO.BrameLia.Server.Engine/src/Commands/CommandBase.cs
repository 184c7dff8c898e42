using System;
using System.Threading;

namespace VELVERO.BrameLia.Server.Engine.Commands
{
    /// <summary>
    /// Base of the commands the <see cref="ICommandDispatcher"/> hands to their handlers.
    /// </summary>
    public abstract class CommandBase
    {
        private CommandStatus status = CommandStatus.New;

        /// <summary>
        /// Raised when <see cref="Status"/> changes.
        /// </summary>
        public event EventHandler StatusChanged;

        /// <summary>
        /// The id the dispatcher gives the command.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The status; setting a final one (succeeded, failed, canceled) sets <see cref="FinishedAt"/>.
        /// </summary>
        public CommandStatus Status
        {
            get => status;
            set
            {
                if (status == value)
                {
                    return;
                }

                status = value;
                if (value == CommandStatus.Succeeded || value == CommandStatus.Failed || value == CommandStatus.Canceled)
                {
                    FinishedAt = DateTime.UtcNow;
                }

                StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The exception that made the command fail.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// When the command reached a final status (UTC).
        /// </summary>
        public DateTime? FinishedAt { get; private set; }

        /// <summary>
        /// Cancels the command's handling.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; } = new CancellationTokenSource();
    }
}
