using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using VELVERO.BrameLia.Common.Constants;
using Serilog;

namespace VELVERO.BrameLia.Server.Engine.Commands
{
    /// <summary>
    /// Decides by the claims of the principal whether a command may run.
    /// </summary>
    public class CommandAuthorizationHandler : ICommandAuthorizationHandler
    {
        private readonly ILogger logger;

        public CommandAuthorizationHandler(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// An authenticated principal may run commands when it is a client (user type "client") or has the
        /// role admin or user; without a principal or authentication the command is refused.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="user">The user.</param>
        /// <returns>True when success otherwise false.</returns>
        public Task<bool> AuthorizeCommandAsync(CommandBase command, ClaimsPrincipal user)
        {
            var commandType = command?.GetType().Name;
            if (user?.Identity == null || !user.Identity.IsAuthenticated)
            {
                logger.Debug("The command {CommandType} is refused: there's no authenticated principal.", commandType);
                return Task.FromResult(false);
            }

            var isClient = user.HasClaim(CustomClaimTypes.UserType, "client");
            var hasRole = user.Claims.Any(c => (c.Type == ClaimTypes.Role || c.Type == "role")
                                               && (c.Value.Equals("admin", StringComparison.OrdinalIgnoreCase)
                                                   || c.Value.Equals("user", StringComparison.OrdinalIgnoreCase)));

            var authorized = isClient || hasRole;
            logger.Verbose("The command {CommandType} is {Outcome} for {Name} (client={IsClient}, role={HasRole}).",
                commandType, authorized ? "authorized" : "refused", user.Identity.Name, isClient, hasRole);
            return Task.FromResult(authorized);
        }
    }
}
