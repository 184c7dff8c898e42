using System.Security.Claims;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Commands
{
    /// <summary>
    /// CommandAuthorizationHandler interface
    /// </summary>
    public interface ICommandAuthorizationHandler
    {
        /// <summary>
        /// Authorizes the command asynchronous.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="user">The user.</param>
        /// <returns>True when success otherwise false.</returns>
        Task<bool> AuthorizeCommandAsync(CommandBase command, ClaimsPrincipal user);
    }
}
