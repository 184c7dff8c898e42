/*
 * Checks system services resolved from the host: log events written through the Serilog logger and
 * listed back by source and level, per-user settings, language resolution from cultures, and the
 * host name and TCP port checks of the network service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Serilog;
using Serilog.Events;
using VELVERO.BrameLia.Server.Engine;
using VELVERO.BrameLia.Server.Engine.Logging;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class SystemTests
    {
        [Fact]
        public async Task LogEventsWrittenThroughTheLoggerAreListedBySourceAndLevel()
        {
            using var host = new StartHost();
            // A GUID suffix gives each run its own source, so the listings see only these events.
            var source = "VELVERO.BrameLia.Tests." + Guid.NewGuid().ToString("n");
            var logger = host.Resolve<ILogger>().ForContext("SourceContext", source);
            logger.Information("first {Number}", 1);
            logger.Warning("second {Number}", 2);
            // Debug is below the minimum level, so only two events are stored.
            logger.Debug("below the minimum level");

            var logEngine = host.Resolve<ILogEngine>();
            var all = await logEngine.ListLogEventsAsync(source);
            // Dropping the last four characters and appending "*" matches the source by prefix,
            // and the level list keeps only warnings.
            var warnings = await logEngine.ListLogEventsAsync(source.Substring(0, source.Length - 4) + "*", new List<LogEventLevel> { LogEventLevel.Warning });

            Assert.Equal(new[] { "first 1", "second 2" }, all.Select(e => e.RenderMessage()));
            Assert.Equal("second 2", warnings.Single().RenderMessage());
            // count limits how many events are returned.
            Assert.Single(await logEngine.ListLogEventsAsync(source, count: 1));
        }

        [Fact]
        public async Task UserSettingsAreSetChangedAndRemoved()
        {
            using var host = new StartHost();
            var systemEngine = host.Resolve<ISystemEngine>();
            await systemEngine.SetUserSettingAsync("user-1", "theme", "dark");
            // Setting a key again replaces its value instead of adding a second entry.
            await systemEngine.SetUserSettingAsync("user-1", "theme", "light");
            await systemEngine.SetUserSettingAsync("user-1", "page", "10");
            await systemEngine.SetUserSettingAsync("user-2", "theme", "dark");

            Assert.Equal("light", (await systemEngine.GetUserSettingAsync("user-1", "theme")).Value);
            // A null value removes the setting, so only "theme" is left for this user.
            await systemEngine.SetUserSettingAsync("user-1", "page", null);
            Assert.Equal(new[] { "theme" }, (await systemEngine.GetUserSettingsAsync("user-1")).Select(s => s.Key));
            // The system user is among the users listed.
            Assert.Contains(await systemEngine.GetUsersAsync(), u => u.Id == VELVERO.BrameLia.Common.Constants.Common.SystemUserId);
        }

        [Fact]
        public async Task RemovingAUserSettingThatWasNeverSetStoresNothing()
        {
            using var host = new StartHost();
            var systemEngine = host.Resolve<ISystemEngine>();

            // Removing a setting that was never set does nothing and adds no row.
            await systemEngine.SetUserSettingAsync("user-1", "theme", null);

            Assert.Empty(await systemEngine.GetUserSettingsAsync("user-1"));
        }

        [Fact]
        public async Task ACultureResolvesToOneOfTheLanguagesEvenTheInvariantOne()
        {
            using var host = new StartHost();
            var languageService = host.Resolve<ILanguageService>();

            // Exactly two languages are available, and they are listed by code.
            Assert.Equal(new[] { "de", "en" }, (await languageService.GetAvailableLanguagesAsync()).Select(l => l.Code));
            // A regional German culture resolves to "de". Cultures without a matching language,
            // including the invariant culture, fall back to "en".
            Assert.Equal("de", languageService.ResolveLanguage(CultureInfo.GetCultureInfo("de-AT")).Code);
            Assert.Equal("en", languageService.ResolveLanguage(CultureInfo.GetCultureInfo("fr-FR")).Code);
            Assert.Equal("en", languageService.ResolveLanguage(CultureInfo.InvariantCulture).Code);
        }

        [Fact]
        public async Task TheHostNameIsKnownAndATcpPortInUseIsNotAvailable()
        {
            using var host = new StartHost();
            var networkService = host.Resolve<NetworkService>();
            // Port 0 lets the operating system pick a free port, which is then read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                Assert.Equal(Environment.MachineName, await networkService.GetHostnameAsync());
                // While the listener holds the port, the service reports it as unavailable.
                Assert.False(await networkService.IsTcpPortAvailableAsync(port));
            }
            finally
            {
                listener.Stop();
            }

            // Once the listener has stopped, the same port is reported as available again.
            Assert.True(await networkService.IsTcpPortAvailableAsync(port));
            // Only ports 1 to 65535 are accepted; 0 and 65536 throw ArgumentOutOfRangeException.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => networkService.IsTcpPortAvailableAsync(0));
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => networkService.IsTcpPortAvailableAsync(65536));
        }
    }
}
