/*
 * Checks how instance settings and instance parameters are stored and read. SMTP passwords and
 * encrypted parameters must read back in plain form, while their stored form lacks the plain text.
 * Writes and reads use separate scopes where the read must not reuse the written object. One test
 * runs a Textfile datasource whose file path comes from a parameter, showing that parameters reach
 * queries and test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class InstanceTests
    {
        [Fact]
        public async Task InstanceSettingsAreStoredWithTheSmtpCredentialsProtected()
        {
            using var host = new StartHost();
            using (var scope = host.Scope())
            {
                var instanceService = scope.Resolve<IInstanceService>();
                var instance = await instanceService.GetInstanceByNameAsync("default");
                // The URL is set without a trailing slash and is expected back with one.
                instance.FrontendUrl = "http://127.0.0.1:5080";
                instance.SmtpHost = "127.0.0.1";
                instance.SmtpUsername = "mailer";
                instance.SmtpPassword = "s3cret";
                await instanceService.UpdateInstanceSettings(instance);
            }

            // A new scope reads the instance afresh instead of returning the object just updated.
            using (var scope = host.Scope())
            {
                var instance = (await scope.Resolve<IInstanceService>().GetAllInstancesAsync()).Single();
                Assert.Equal("http://127.0.0.1:5080/", instance.FrontendUrl);
                Assert.Equal("s3cret", instance.SmtpPassword);
                // The stored bytes must not contain the password as UTF-8 text, while SmtpPassword
                // above still reads back decrypted.
                Assert.DoesNotContain("s3cret", System.Text.Encoding.UTF8.GetString(instance.SmtpPasswordEncrypted));
                Assert.Equal("mailer", instance.SmtpUsername);
            }
        }

        [Fact]
        public async Task InstanceParametersAreSetPlainOrEncryptedReadAndUnset()
        {
            using var host = new StartHost();
            var instanceService = host.Resolve<IInstanceService>();
            await instanceService.SetInstanceParameterAsync(1, "region", "north", ParameterType.String, false);
            // The padded name " limit " and "limit" end up as one parameter. The read-back list
            // has four values, and the second call's 12 replaced the 10.
            await instanceService.SetInstanceParameterAsync(1, " limit ", 10, ParameterType.Integer, false);
            await instanceService.SetInstanceParameterAsync(1, "limit", 12, ParameterType.Integer, false);
            await instanceService.SetInstanceParameterAsync(1, "password", "s3cret", ParameterType.Password, true);
            await instanceService.SetInstanceParameterAsync(1, "since", new DateTime(2024, 1, 2), ParameterType.DateTime, true);

            using var scope = host.Scope();
            var read = scope.Resolve<IInstanceService>();
            var parameters = await read.GetInstanceParametersAsync(1);
            // Ordering by id gives creation order: region, limit, password, since. Each value
            // comes back in its own type, and the encrypted ones come back decrypted.
            Assert.Equal(new object[] { "north", 12, "s3cret", new DateTime(2024, 1, 2) }, parameters.OrderBy(p => p.InstanceParameterId).Select(read.GetInstanceParameterValue));
            var password = await read.GetInstanceParameterByNameAsync(1, "password");
            Assert.Equal("PASSWORD", password.TypeString);
            // The stored JSON of an encrypted parameter must not contain the plain password.
            Assert.DoesNotContain("s3cret", password.ValueJson);

            await instanceService.UnsetInstanceParameterAsync(1, "region");
            // After unsetting, a lookup by name throws instead of returning null.
            await Assert.ThrowsAsync<NotExistsException>(() => instanceService.GetInstanceParameterByNameAsync(1, "region"));
        }

        [Fact]
        public async Task ParametersOfEveryTypeAreReadByTextfileQueriesAndTestRuns()
        {
            using var host = StartHost.Licensed();
            // A folder name with non-ASCII letters and spaces checks that the parameter value goes
            // into the path unchanged.
            var folder = Directory.CreateDirectory(Path.Combine(host.Folder, "Grüße aus Graz")).FullName;
            File.WriteAllText(Path.Combine(folder, "orders.csv"), "id,amount\n1,10\n2,20\n");
            var instanceService = host.Resolve<IInstanceService>();
            await instanceService.SetInstanceParameterAsync(1, "folder", folder, ParameterType.String, true);
            // The password, date and XML parameters are not named by the queries. The run must
            // still succeed while they are set.
            await instanceService.SetInstanceParameterAsync(1, "password", "s3cret", ParameterType.Password, true);
            await instanceService.SetInstanceParameterAsync(1, "since", new DateTime(2024, 1, 2), ParameterType.Date, false);
            await instanceService.SetInstanceParameterAsync(1, "filter", "<ids><id>1</id></ids>", ParameterType.XML, false);
            // The helper writes an empty orders.csv. The datasource instead reads
            // "{{folder}}/orders.csv", which only resolves through the encrypted folder parameter.
            var datasource = await Given.CsvDatasourceAsync(host, "orders", "", "id:INT32,amount:DECIMAL", "{{folder}}/orders.csv");
            var test = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT SUM(amount) FROM [FILE]", "SELECT 30");

            var result = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal((int)TestResultStatusEnum.Success, result.StatusId);
            // The first probe sums 10 + 20 = 30 from the file and the second is the constant 30,
            // so ExactEqual succeeds only if the path was resolved.
            Assert.Equal(new decimal?[] { 30m, 30m }, result.ProbeValues.Select(pv => pv.ValueNumeric).ToArray());
        }

        [Fact]
        public async Task AnEncryptedParameterThatCannotBeDecryptedIsReportedByName()
        {
            using var host = new StartHost();
            var instanceService = host.Resolve<IInstanceService>();
            var parameter = await instanceService.SetInstanceParameterAsync(1, "password", "s3cret", ParameterType.Password, true);
            // The returned parameter's ValueJson is replaced with four arbitrary bytes in Base64,
            // which decryption cannot turn back into the value.
            parameter.ValueJson = Convert.ToBase64String(new byte[] { 1, 2, 3, 4 });

            var exception = Assert.ThrowsAny<Exception>(() => instanceService.GetInstanceParameterValue(parameter));
            // The error message must carry the parameter's name in quotes.
            Assert.Contains("'password'", exception.Message);
        }
    }
}
