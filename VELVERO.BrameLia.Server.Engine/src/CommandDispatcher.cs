/*
 * Runs commands in the background through a producer/consumer queue. Callers enqueue a command
 * with an id and the Queued status, and a loop started by the constructor takes each command and
 * passes it to the thread pool. There the command is moved into an id-keyed store, given a handler
 * from its own Autofac scope, and driven through Running to a final status. Queries search both
 * the queue and the store, so a command can be found while it waits and after it has run.
 * Disposing stops the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using VELVERO.BrameLia.Server.Engine.Commands;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Handlers;
using Serilog;

namespace VELVERO.BrameLia.Server.Engine
{
    public class CommandDispatcher : ICommandDispatcher, IDisposable
    {
        private readonly ILogger logger;
        private readonly ILifetimeScope lifetimeScope;
        /// <summary>
        /// Pending commands in arrival order; the dispatch loop is the only consumer, and commands
        /// taken from here are no longer visible in the queue.
        /// </summary>
        private readonly BlockingCollection<CommandBase> commandBus;
        /// <summary>
        /// Commands that have been taken for handling, keyed by id; entries stay after completion
        /// until CleanupCommandStoreAsync removes them.
        /// </summary>
        private readonly ConcurrentDictionary<string, CommandBase> commandStore;

        /// <summary>
        /// Created by dispatchCommandBusAsync and observed by its loop, so cancelling it through
        /// Dispose ends dispatching.
        /// </summary>
        private CancellationTokenSource dispatchCommandBusCancellationToken;

        public CommandDispatcher(ILifetimeScope lifetimeScope, ILogger logger)
        {
            this.lifetimeScope = lifetimeScope;
            this.logger = logger;

            commandBus = new BlockingCollection<CommandBase>();
            commandStore = new ConcurrentDictionary<string, CommandBase>();

            // The returned task is not kept; the loop runs until this object is disposed.
            dispatchCommandBusAsync();
        }

        public void Dispose()
        {
            // Cancellation wakes the blocked TryTake, which throws OperationCanceledException and
            // ends the loop task; commands already handed to the thread pool keep running.
            if (dispatchCommandBusCancellationToken != null)
                dispatchCommandBusCancellationToken.Cancel();
        }

        public Task<string> DispatchCommandAsync(CommandBase command, bool keepId = false)
        {
            // A new GUID replaces the id unless the caller asks to keep it and the command already
            // has a non-blank id.
            if (!keepId || string.IsNullOrWhiteSpace(command.Id))
                command.Id = Guid.NewGuid().ToString();

            command.Status = CommandStatus.Queued;
            // Gives up after waiting 1000 ms for room on the bus and reports the failure as an
            // exception instead of a false result.
            if (!commandBus.TryAdd(command, 1000))
                throw new ApplicationException("Cannot add the command to the command bus!");

            return Task.FromResult(command.Id);
        }

        public async Task DispatchCommandAndWaitAsync(CommandBase command, bool keepId = false, CancellationToken cancellationToken = new CancellationToken())
        {
            if (!keepId || string.IsNullOrWhiteSpace(command.Id))
                command.Id = Guid.NewGuid().ToString();

            command.Status = CommandStatus.Queued;
            if (!commandBus.TryAdd(command, 1000))
                throw new ApplicationException("Cannot add the command to the command bus!");

            // Polls every 100 ms until the command reaches a final status. A cancelled token only
            // stops the waiting, not the command, and Task.Delay ignores the token, so the exit
            // can lag by up to 100 ms.
            while (command.Status != CommandStatus.Succeeded && command.Status != CommandStatus.Failed && command.Status != CommandStatus.Halted && command.Status != CommandStatus.Canceled && !cancellationToken.IsCancellationRequested)
                await Task.Delay(100);
        }

        public Task<CommandBase> GetCommandByIdAsync(string commandId)
        {
            logger.Verbose("Getting command {CommandId}.", commandId);
            try
            {
                // The queue is searched first because a queued command is not yet in the store; if
                // no match is found in either, the result is null, not an exception.
                var command = commandBus.FirstOrDefault(c => c.Id.Equals(commandId));
                if (command == null)
                    commandStore.TryGetValue(commandId, out command);

                if (command == null)
                    return Task.FromResult<CommandBase>(null);

                return Task.FromResult(command);
            }
            catch (KeyNotFoundException)
            {
                logger.Warning("The command {CommandId} couldn't be found!", commandId);
                throw new NotExistsException();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception occured while getting the command {CommandId}!", commandId);
                throw;
            }
        }

        public Task<List<CommandBase>> GetCommandsAsync(List<CommandStatus> status)
        {
            logger.Verbose("Getting commands of all types (status={status}).", status);

            var commands = new List<CommandBase>();

            var busCommands = commandBus.Where(cmd => status.Count == 0 || (status.Count > 0 && status.Contains(cmd.Status))).ToList();
            var storeCommands = commandStore.Select(c => c.Value).Where(cmd => status.Count == 0 || (status.Count > 0 && status.Contains(cmd.Status))).ToList();
            // Union drops duplicates, so a command seen in both the bus and the store is listed
            // once; an empty status list matches every status.
            commands = busCommands.Union(storeCommands).Distinct().ToList();

            logger.Verbose("{Count} commands of all types (status={status}) found.", commands.Count, status);
            return Task.FromResult(commands);
        }

        public Task<List<TCommand>> GetCommandsAsync<TCommand>(List<CommandStatus> status) where TCommand : CommandBase
        {
            logger.Verbose("Getting commands of type {CommandType} (status={status}).", typeof(TCommand).Name, status);

            var commands = new List<TCommand>();

            // OfType filters by runtime type before the status filter, so subclasses of TCommand
            // are included.
            var busCommands = commandBus.OfType<TCommand>().Where(cmd => status.Count == 0 || (status.Count > 0 && status.Contains(cmd.Status))).ToList();
            var storeCommands = commandStore.Select(c => c.Value).OfType<TCommand>().Where(cmd => status.Count == 0 || (status.Count > 0 && status.Contains(cmd.Status))).ToList();
            commands = busCommands.Union(storeCommands).Distinct().ToList();

            logger.Verbose("{Count} commands of type {CommandType} (status={status}) found.", commands.Count, typeof(TCommand).Name, status);
            return Task.FromResult(commands);
        }

        public Task CancelCommandAsync(string commandId)
        {
            logger.Debug("Cancelling command {CommandId}.", commandId);
            try
            {
                // The indexer throws KeyNotFoundException for an id not in the store, including a
                // command still waiting on the bus; that exception is logged and rethrown.
                var command = commandStore[commandId];
                if (command != null)
                    command.CancellationTokenSource.Cancel();

                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception occured while cancelling the command {CommandId}!", commandId);
                throw;
            }
        }

        public Task CleanupCommandStoreAsync(CancellationToken cancellationToken)
        {
            logger.Verbose("Cleaning up command store.");

            // Only Succeeded or Failed commands whose FinishedAt lies at least 10 minutes back are
            // removed. For example, a command finished 9 minutes ago stays, and one finished 10
            // minutes ago goes.
            var commandsToRemove = 
                commandStore.Where(c => (c.Value.Status == CommandStatus.Succeeded || c.Value.Status == CommandStatus.Failed) && c.Value.FinishedAt != null && (DateTime.UtcNow-c.Value.FinishedAt)>=TimeSpan.FromMinutes(10)).ToList();

            logger.Verbose($"There are {commandsToRemove.Count} command(s) to cleanup.");
            // Each removal is retried with a short spin until it succeeds; the token is checked
            // only between retries, and returning early leaves the remaining commands in place.
            foreach (var command in commandsToRemove)
                while (!commandStore.TryRemove(command.Key, out var c))
                {
                    if (cancellationToken.IsCancellationRequested)
                        return Task.FromResult(0);

                    Thread.SpinWait(100);
                }

            logger.Verbose("Command store successfully cleaned up.");
            return Task.FromResult(0);
        }

        private Task dispatchCommandBusAsync()
        {
            dispatchCommandBusCancellationToken = new CancellationTokenSource();
            // The loop blocks a thread for as long as the dispatcher lives.
            return Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    if (dispatchCommandBusCancellationToken.IsCancellationRequested)
                        return;

                    // Waits without a timeout until a command arrives or the token is cancelled.
                    // Each command is handed to the thread pool so that the next one can be taken
                    // at once, and several commands can run at the same time.
                    if (commandBus.TryTake(out var command, Timeout.Infinite, dispatchCommandBusCancellationToken.Token))
                        ThreadPool.QueueUserWorkItem(async _ => await handleCommandAsync(command));
                }
            });
        }

        private async Task handleCommandAsync(CommandBase command)
        {
            // A child scope tagged with the command id gives each command its own resolved
            // services, and disposing the scope at the end of the block releases them.
            using (var myScope = lifetimeScope.BeginLifetimeScope("Command ID: " + command.Id))
            {
                var handlerFactory = myScope.Resolve<HandlerFactory>();
                IHandler handler = null;

                logger.Debug("New command received on the command-bus.");
                try
                {
                    try
                    {
                        // Retries until the id is free, so a command whose id is already in the
                        // store waits here until that entry is removed.
                        while (!commandStore.TryAdd(command.Id, command))
                            Thread.SpinWait(100);

                        // The subscription only logs status changes and is undone below if
                        // preparation fails.
                        command.StatusChanged += command_StatusChanged;
                        logger.Verbose("The " + command.GetType().Name + "-command \"" + command.Id + "\" was added to the command store.");
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "An error occured while adding the " + command.GetType().Name + "-command \"" + command.Id + "\" to the command store!");
                        throw;
                    }

                    try
                    {
                        handler = handlerFactory.GetHandler(command);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "An error occured while getting the handler for the " + command.GetType().Name + "-command \"" + command.Id + "\"!");
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    // Preparation covers storing the command and resolving its handler. If either
                    // step fails, the command is taken out of the store and re-queued with its id
                    // kept, and handler stays null so the handling block below is skipped.
                    logger.Error(ex, "An error occured while preparing the " + command.GetType().Name + "-command \"" + command.Id + "\"! Putting it back to the command bus");
                    command.StatusChanged -= command_StatusChanged;
                    commandStore.TryRemove(command.Id, out _);
                    command.Status = CommandStatus.Queued;
                    await DispatchCommandAsync(command, true);
                }

                if (handler != null)
                    try
                    {
                        logger.Debug("Start handling the " + command.GetType().Name + "-command \"" + command.Id + "\".");

                        // Running is set before the handler starts, so the status change is logged
                        // and pollers see it; Succeeded is set only if HandleAsync completes
                        // without throwing.
                        command.Status = CommandStatus.Running;
                        await handler.HandleAsync(command);
                        command.Status = CommandStatus.Succeeded;

                        logger.Debug("Successfully handled the " + command.GetType().Name + "-command \"" + command.Id + "\".");
                    }
                    catch (OperationCanceledException)
                    {
                        // Also catches TaskCanceledException, which derives from
                        // OperationCanceledException, so any cancellation thrown from the handler
                        // ends as Canceled instead of Failed.
                        command.Status = CommandStatus.Canceled;
                        logger.Debug("The " + command.GetType().Name + "-command \"" + command.Id + "\" was canceled.");
                    }
                    catch (Exception ex)
                    {
                        // The exception is stored on the command before the status changes, so a
                        // caller that sees Failed can read it.
                        command.Exception = ex;
                        command.Status = CommandStatus.Failed;
                        logger.Error(ex, "An error occured while handling the " + command.GetType().Name + "-command \"" + command.Id + "\"!");
                    }
            }
        }

        void command_StatusChanged(object sender, EventArgs e)
        {
            // Only this class subscribes to this handler, and only with CommandBase instances, so
            // the cast yields a command.
            var command = sender as CommandBase;
            logger.Debug("The status of the command {Id} changed to {Status}.", command.Id, command.Status);
        }
    }
}
