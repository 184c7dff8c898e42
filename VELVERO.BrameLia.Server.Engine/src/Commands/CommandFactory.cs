using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Serilog;

namespace VELVERO.BrameLia.Server.Engine.Commands
{
    /// <summary>
    /// Creates commands by the name of their type and sets their properties from inputs.
    /// </summary>
    public class CommandFactory : ICommandFactory
    {
        private readonly ILogger logger;

        public CommandFactory(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Creates the command whose type is named <paramref name="commandType"/> (ignoring case; the suffix
        /// "Command" may be left off, e.g. "ExecuteTest" or "ExecuteTestCommand") and sets each of its settable
        /// properties that the inputs name (ignoring case) to the input converted to the property's type.
        /// </summary>
        /// <param name="commandType">Type of the command.</param>
        /// <param name="inputs">The inputs.</param>
        /// <returns>CommandBase.</returns>
        /// <exception cref="ArgumentException">No command type has that name, or an input can't be converted.</exception>
        public CommandBase CreateCommand(string commandType, Dictionary<string, object> inputs)
        {
            logger.Verbose("Creating command of type {CommandType}.", commandType);

            var type = typeof(CommandBase).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(CommandBase).IsAssignableFrom(t))
                .FirstOrDefault(t => t.Name.Equals(commandType, StringComparison.OrdinalIgnoreCase)
                                     || t.Name.Equals(commandType + "Command", StringComparison.OrdinalIgnoreCase));
            if (type == null)
            {
                logger.Warning("There's no command of type {CommandType}!", commandType);
                throw new ArgumentException($"There's no command of type '{commandType}'!", nameof(commandType));
            }

            var command = (CommandBase)Activator.CreateInstance(type);
            if (inputs == null)
            {
                return command;
            }

            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite && p.SetMethod.IsPublic)
                .ToList();
            foreach (var input in inputs)
            {
                var property = properties.FirstOrDefault(p => p.Name.Equals(input.Key, StringComparison.OrdinalIgnoreCase));
                if (property == null)
                {
                    logger.Debug("The command {CommandType} has no property {Input}; the input is ignored.", type.Name, input.Key);
                    continue;
                }

                try
                {
                    property.SetValue(command, convertValue(input.Value, property.PropertyType));
                }
                catch (Exception ex)
                {
                    throw new ArgumentException($"The input '{input.Key}' can't be converted to {property.PropertyType.Name}!", nameof(inputs), ex);
                }
            }

            logger.Verbose("Command of type {CommandType} created.", type.Name);
            return command;
        }

        private static object convertValue(object value, Type targetType)
        {
            if (value == null || targetType.IsInstanceOfType(value))
            {
                return value;
            }

            return JToken.FromObject(value).ToObject(targetType);
        }
    }
}
