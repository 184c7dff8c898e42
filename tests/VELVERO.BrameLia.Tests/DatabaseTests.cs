/*
 * Checks how DatabaseService reacts to a SQL Server endpoint on a loopback port where nothing
 * listens. It expects an availability check of false, and a validation that throws a wrapping
 * Exception whose inner exception is the SqlException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public async Task ASqlServerThatDoesNotAnswerIsReportedUnavailableAndItsDatabaseIsNotValidated()
        {
            // Binding to port 0 gets a free port from the OS. Stopping the listener right away
            // leaves that port closed, so connections to it are refused.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            // The SQL Server address form "host,port" names the port after a comma.
            var server = $"127.0.0.1,{((IPEndPoint)socket.LocalEndpoint).Port}";
            socket.Stop();
            using var host = new StartHost();
            var databaseService = host.Resolve<DatabaseService>();

            Assert.False(await databaseService.IsSqlServerAvailableAsync(server, "sa", "secret"));
            var exception = await Assert.ThrowsAsync<Exception>(() => databaseService.SqlServerValidateDatabaseAsync(server, "bramelia", "sa", "secret"));
            Assert.StartsWith("Couldn't validate database because an exception occured.", exception.Message);
            Assert.IsAssignableFrom<System.Data.SqlClient.SqlException>(exception.InnerException);
        }
    }
}
