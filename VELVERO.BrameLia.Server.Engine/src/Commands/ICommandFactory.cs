using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Commands
{
    /// <summary>
    /// CommandFactory interface
    /// </summary>
    public interface ICommandFactory
    {
        /// <summary>
        /// Creates the command.
        /// </summary>
        /// <param name="commandType">Type of the command.</param>
        /// <param name="inputs">The inputs.</param>
        /// <returns>CommandBase.</returns>
        CommandBase CreateCommand(string commandType, Dictionary<string, object> inputs);
    }
}
