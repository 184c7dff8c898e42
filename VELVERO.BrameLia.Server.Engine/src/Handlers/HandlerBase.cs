/*
 * Base for command handlers, resolved by HandlerFactory as HandlerBase closed over the command
 * type.
 */
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Engine.Commands;

namespace VELVERO.BrameLia.Server.Engine.Handlers
{

    public abstract class HandlerBase<TCommand> : IHandler where TCommand : CommandBase
    {
        public abstract Task HandleAsync(CommandBase command);
    }
}
