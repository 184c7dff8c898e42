using VELVERO.BrameLia.Server.Engine.Commands;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine
{
    /// <summary>
    /// CommandDispatcher interface
    /// </summary>
    public interface ICommandDispatcher
    {
        /// <summary>
        /// Dispatches the command asynchronous.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="keepId">True when keep Id otherwise false.</param>
        /// <returns>CommandId.</returns>
        Task<string> DispatchCommandAsync(CommandBase command, bool keepId = false);

        /// <summary>
        /// Dispatches the command asynchronous. And wait for command has finished.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="keepId">True when keep Id otherwise false.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task.</returns>
        Task DispatchCommandAndWaitAsync(CommandBase command, bool keepId = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the command by identifier asynchronous.
        /// </summary>
        /// <param name="commandId">The command identifier.</param>
        /// <returns>Command.</returns>
        Task<CommandBase> GetCommandByIdAsync(string commandId);

        /// <summary>
        /// Gets the commands asynchronous.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <returns>List<CommandBase>.</returns>
        Task<List<CommandBase>> GetCommandsAsync(List<CommandStatus> status);

        /// <summary>
        /// Gets the commands asynchronous.
        /// </summary>
        /// <typeparam name="TCommand">The type of the command.</typeparam>
        /// <param name="status">The status.</param>
        /// <returns>List<TCommand>.</returns>
        Task<List<TCommand>> GetCommandsAsync<TCommand>(List<CommandStatus> status) where TCommand : CommandBase;

        /// <summary>
        /// Cancels the command asynchronous.
        /// </summary>
        /// <param name="commandId">The command identifier.</param>
        Task CancelCommandAsync(string commandId);

        /// <summary>
        /// Cleanups the command store asynchronous.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task.</returns>
        Task CleanupCommandStoreAsync(CancellationToken cancellationToken);
    }
}
