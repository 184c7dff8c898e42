using VELVERO.BrameLia.Server.Engine.Commands;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Handlers
{
    public interface IHandler
    {
        /// <summary>
        /// Handles the command asynchronous.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns>Task.</returns>
        Task HandleAsync(CommandBase command);
    }
}
