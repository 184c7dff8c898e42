/*
 * Checks ISecurityService across users, roles, passwords, the claims of the current HTTP
 * principal, API clients with their tokens, and import from a directory. Each test builds its own
 * StartHost, and results are read back either through the service or directly through the ASP.NET
 * Core Identity UserManager. The claim checks read the principal that the test sets on the
 * resolved IHttpContextAccessor; the token test also starts the app so that a token endpoint
 * listens, and the directory test points the host at a JSON entries file through a command-line
 * setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using VELVERO.BrameLia.Common.Constants;
using VELVERO.BrameLia.Server;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Security;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class SecurityTests
    {
        [Fact]
        public async Task UsersAreCreatedUpdatedFoundGivenRolesAndDeleted()
        {
            using var host = new StartHost();
            var securityService = host.Resolve<ISecurityService>();
            var user = await securityService.CreateUserAsync("jdoe", "jdoe@example.local", "John", "Doe", "Passw0rd!", true, new[] { "User" });
            // The update changes the email and passes a null password; FindUserAsync below finds
            // the user by the new email.
            await securityService.UpdateUserAsync(user.Id, "jdoe", "john.doe@example.local", "John", "Doe", null, true, new[] { "User" });
            await securityService.SetUserRoleAsync(user.Id, "Admin");
            // After Admin is added and User removed, the user holds exactly the Admin role.
            await securityService.UnsetUserRoleAsync(user.Id, "User");

            var found = await securityService.FindUserAsync("john.doe@example.local");
            Assert.Equal(user.Id, found.Id);
            Assert.Equal(new[] { "Admin" }, await host.Resolve<Microsoft.AspNetCore.Identity.UserManager<VELVERO.BrameLia.Server.Domain.User>>().GetRolesAsync(found));
            // The user name is already taken, so creating it again fails even with another email.
            await Assert.ThrowsAnyAsync<Exception>(() => securityService.CreateUserAsync("jdoe", "other@example.local", "J", "D", "Passw0rd!", true, new[] { "User" }));

            await securityService.DeleteUserAsync(user.Id);
            Assert.False(await securityService.UserExistsAsync(user.Id));
        }

        [Fact]
        public async Task APasswordThatFailsTheRulesIsRefusedAndChangesNoUser()
        {
            using var host = new StartHost();
            var securityService = host.Resolve<ISecurityService>();
            var userManager = host.Resolve<Microsoft.AspNetCore.Identity.UserManager<VELVERO.BrameLia.Server.Domain.User>>();
            var user = await securityService.CreateUserAsync("jdoe", "jdoe@example.local", "John", "Doe", "Passw0rd!", true, new[] { "User" });

            // "short" fails the password rules both when creating a user and when updating one.
            await Assert.ThrowsAnyAsync<Exception>(() => securityService.CreateUserAsync("asmith", "asmith@example.local", "Anna", "Smith", "short", true, new[] { "User" }));
            await Assert.ThrowsAnyAsync<Exception>(() => securityService.UpdateUserAsync(user.Id, "jdoe", "jdoe@example.local", "John", "Doe", "short", true, new[] { "User" }));

            // The refused create left no user behind, and the refused update left the old password
            // valid.
            Assert.Null(await userManager.FindByNameAsync("asmith"));
            Assert.True(await userManager.CheckPasswordAsync(await userManager.FindByIdAsync(user.Id), "Passw0rd!"));
        }

        [Fact]
        public async Task TheAccessChecksReadThePrincipalOfTheHttpContext()
        {
            using var host = new StartHost();
            var securityService = host.Resolve<ISecurityService>();
            // The principal carries a sub claim, a user type claim of "user" and one action claim;
            // every check below depends only on these.
            host.Resolve<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
            {
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("sub", "user-7"), new Claim(CustomClaimTypes.UserType, "user"), new Claim(CustomClaimTypes.Action, ActionClaims.Issues_Manage_Own) }, "test"))
            };

            Assert.True(await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_Own));
            // Only the claim for managing one's own issues is present, so the check for all issues
            // is false.
            Assert.False(await securityService.HasClaimAsync(CustomClaimTypes.Action, ActionClaims.Issues_Manage_All));
            Assert.True(await securityService.IsUserAsync());
            Assert.False(await securityService.IsClientAsync());
            // The executing user id is the value of the sub claim.
            Assert.Equal("user-7", await securityService.GetExecutingUserIdAsync());
        }

        [Fact]
        public async Task ApiClientsAreManagedAndGetATokenFromTheStartsOwnTokenEndpoint()
        {
            using var host = new StartHost();
            // Starting the app gives it URLs and a listening token endpoint.
            await host.App.StartAsync();
            var address = new Uri(host.App.Urls.First());
            var securityService = host.Resolve<ISecurityService>();
            // Returns the client and its secret; the secret is needed for the token request below.
            var (client, secret) = await securityService.CreateApiClientAsync("nightly job", "", "nightly", "client_credentials", 1, new List<string>(), new List<string> { DatabaseSeed.ApiResourceName }, new List<string> { "Admin" });
            // Renames the client, which GetApiClientByClientIdAsync confirms after the token is
            // issued.
            await securityService.UpdateApiClientAsync("nightly", "nightly import", "", true, new List<string>(), 2);
            // The context carries the started app's services and its scheme, host and port from
            // its first URL, and it becomes the current HTTP context for the token request.
            var context = new DefaultHttpContext { RequestServices = host.App.Services };
            context.Request.Scheme = address.Scheme;
            context.Request.Host = new HostString(address.Host, address.Port);
            host.Resolve<IHttpContextAccessor>().HttpContext = context;

            var token = await securityService.IssueClientTokenAsync("nightly", secret, DatabaseSeed.ApiResourceName);

            Assert.False(string.IsNullOrWhiteSpace(token));
            Assert.Equal("nightly import", (await securityService.GetApiClientByClientIdAsync("nightly")).ClientName);
            // A wrong secret gets no token.
            await Assert.ThrowsAnyAsync<Exception>(() => securityService.IssueClientTokenAsync("nightly", "wrong", DatabaseSeed.ApiResourceName));
            await securityService.DeleteApiClientAsync("nightly");
            Assert.Empty(await securityService.GetAllApiClientsAsync());
            await host.App.StopAsync();
        }

        [Fact]
        public async Task UsersAreFoundInTheDirectoryAndImported()
        {
            // The temporary file holds a RootDSE entry, a partitions crossRef entry carrying the
            // NetBIOS name EXAMPLE, and one user entry.
            var entries = Path.GetTempFileName();
            File.WriteAllText(entries, @"[
  { ""dn"": ""RootDSE"", ""defaultNamingContext"": ""DC=example,DC=local"", ""configurationNamingContext"": ""CN=Configuration,DC=example,DC=local"" },
  { ""dn"": ""CN=EXAMPLE,CN=Partitions,CN=Configuration,DC=example,DC=local"", ""objectCategory"": ""crossRef"", ""dnsRoot"": ""example.local"", ""netBIOSName"": ""EXAMPLE"" },
  { ""dn"": ""CN=Jane Roe,CN=Users,DC=example,DC=local"", ""objectClass"": [""top"", ""person"", ""user""], ""objectCategory"": ""person"", ""sAMAccountName"": ""jroe"",
    ""userPrincipalName"": ""jroe@example.local"", ""mail"": ""jane.roe@example.local"", ""givenName"": ""Jane"", ""sn"": ""Roe"", ""objectGUID"": ""6f2c7a0e-86c4-4d5e-9e1b-3c1f0d2a5b77"" }
]");
            // The entries file is passed as the Directory:EntriesFile setting, so the directory is
            // read from it.
            using var host = new StartHost(null, "--Directory:EntriesFile=" + entries);
            var securityService = host.Resolve<ISecurityService>();

            // The user is found by account name, and its Email comes from the mail attribute
            // rather than the userPrincipalName.
            var found = await securityService.SearchUserInDirectoryAsync("jroe");
            // The import names the user as domain\account, with EXAMPLE being the netBIOSName of
            // the crossRef entry.
            var imported = await securityService.ImportUserFromDirectoryAsync("EXAMPLE\\jroe");

            Assert.Equal("jane.roe@example.local", found.Email);
            Assert.Equal("Roe", imported.Lastname);
            Assert.True(await securityService.UserExistsAsync(imported.Id));
            // An imported user gets the User role.
            Assert.Equal(new[] { "User" }, await host.Resolve<Microsoft.AspNetCore.Identity.UserManager<VELVERO.BrameLia.Server.Domain.User>>().GetRolesAsync(imported));
            // An account that is not among the entries throws rather than returning null.
            await Assert.ThrowsAnyAsync<Exception>(() => securityService.SearchUserInDirectoryAsync("nobody"));
            File.Delete(entries);
        }
    }
}
