/*
 * Checks that commands are built, dispatched, found and authorised through the engine's services,
 * which the tests resolve from a StartHost. The first test builds a command from a type name and a
 * dictionary of string values, runs it to completion and cleans up the command store. It then
 * finds the command again by id, by type and by status. The second test feeds principals with
 * different claims to the authorization handler and expects only authenticated users or clients to
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using VELVERO.BrameLia.Common.Constants;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine;
using VELVERO.BrameLia.Server.Engine.Commands;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class CommandTests
    {
        [Fact]
        public async Task CommandsBuiltFromTheirTypeNameAreListedFoundAndKeptByTheCleanup()
        {
            // The host is licensed because the command runs a real test against a CSV datasource,
            // and execution is refused without a licence.
            using var host = StartHost.Licensed();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", "id\n1\n", "id:INT32");
            var test = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 1");
            var dispatcher = host.Resolve<ICommandDispatcher>();

            // The factory takes the TestId as a string, and the assertion below shows it comes out
            // as the test's numeric id on the typed command.
            var command = host.Resolve<ICommandFactory>().CreateCommand("ExecuteTest", new Dictionary<string, object> { ["TestId"] = test.TestId.ToString(), ["RunType"] = "Manual" });
            await dispatcher.DispatchCommandAndWaitAsync(command);
            // The cleanup runs after the command has finished, so the lookups below show that a
            // succeeded command is kept in the store.
            await dispatcher.CleanupCommandStoreAsync(CancellationToken.None);

            Assert.Equal(test.TestId, ((ExecuteTestCommand)command).TestId);
            // Assert.Same shows the dispatcher hands back the very instance it ran, not a copy.
            Assert.Same(command, await dispatcher.GetCommandByIdAsync(command.Id));
            Assert.Equal(new[] { command.Id }, (await dispatcher.GetCommandsAsync<ExecuteTestCommand>(new List<CommandStatus> { CommandStatus.Succeeded })).Select(c => c.Id));
            Assert.Empty(await dispatcher.GetCommandsAsync(new List<CommandStatus> { CommandStatus.Failed }));
            // A name that matches no command type makes the factory throw ArgumentException.
            Assert.Throws<ArgumentException>(() => host.Resolve<ICommandFactory>().CreateCommand("FormatDisk", new Dictionary<string, object>()));
        }

        [Fact]
        public async Task OnlyAuthenticatedUsersAndClientsMayRunCommands()
        {
            using var host = new StartHost();
            var authorization = host.Resolve<ICommandAuthorizationHandler>();
            var command = new ExecuteTestCommand { TestId = 1 };
            ClaimsPrincipal principal(params Claim[] claims) => new ClaimsPrincipal(new ClaimsIdentity(claims, "test"));

            Assert.True(await authorization.AuthorizeCommandAsync(command, principal(new Claim(ClaimTypes.Role, "User"))));
            Assert.True(await authorization.AuthorizeCommandAsync(command, principal(new Claim(CustomClaimTypes.UserType, "client"))));
            Assert.False(await authorization.AuthorizeCommandAsync(command, principal(new Claim(ClaimTypes.Role, "Guest"))));
            Assert.False(await authorization.AuthorizeCommandAsync(command, new ClaimsPrincipal(new ClaimsIdentity())));
            Assert.False(await authorization.AuthorizeCommandAsync(command, null));
        }
    }
}
