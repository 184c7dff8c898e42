/*
 * Manages application user accounts and their role assignments through ASP.NET Core Identity,
 * falling back to direct DomainContext writes when users are imported from a directory service. It
 * also creates, updates and deletes OAuth API clients in the IdentityServer4 configuration store.
 * For an existing client it can fetch a client-credentials access token by calling the server's
 * own token endpoint over HTTP. The access-control methods read the caller's ClaimsIdentity from
 * the current HTTP context. A usertype claim decides whether the caller is treated as a user or a
 * client, and the caller's subject id or a fixed system id is returned as the executing user.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using IdentityServer4;
using IdentityServer4.EntityFramework.DbContexts;
using IdentityServer4.EntityFramework.Entities;
using IdentityServer4.Extensions;
using IdentityServer4.Models;
using IdentityModel.Client;
using VELVERO.BrameLia.Server.Engine.Helpers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using VELVERO.BrameLia.Common.Constants;
using Client = IdentityServer4.EntityFramework.Entities.Client;

namespace VELVERO.BrameLia.Server.Engine.Security
{
    /// <summary>
    /// Each public method works alone on the injected stores, so no call order is required.
    /// Identity failures are collected from IdentityResult.Errors as "Code: Description" pairs
    /// joined by " | " and thrown as one Exception.
    /// </summary>
    public class SecurityService : ISecurityService
    {
        private readonly ILogger logger;
        private readonly DomainContext domainContext;
        private readonly IDirectoryService directoryService;
        private readonly UserManager<User> userManager;
        private readonly RoleManager<Role> roleManager;
        /// <summary>
        /// IdentityServer4 configuration store that holds API clients and their grant types,
        /// secrets, scopes, redirect URIs and claims.
        /// </summary>
        private readonly ConfigurationDbContext configDb;
        /// <summary>
        /// Supplies both the current request's principal and the issuer URI used to build the token
        /// endpoint address.
        /// </summary>
        private readonly IHttpContextAccessor contextAccessor;
        private readonly ISystemClock clock;
        /// <summary>
        /// Derives User.Fullname from the other name fields and is called after those fields are
        /// set.
        /// </summary>
        private readonly IFormattingHelper formattingHelper;
        private readonly IdentityServerTools identityServerTools;

        public SecurityService(
                ILogger logger,
                DomainContext domainContext,
                IDirectoryService directoryService,
                UserManager<User> userManager,
                RoleManager<Role> roleManager,
                ConfigurationDbContext configDb,
                IHttpContextAccessor contextAccessor,
                ISystemClock clock,
                IFormattingHelper formattingHelper,
                IdentityServerTools identityServerTools
            )
        {
            this.logger = logger;
            this.domainContext = domainContext;
            this.directoryService = directoryService;
            this.userManager = userManager;
            this.roleManager = roleManager;
            this.configDb = configDb;
            this.contextAccessor = contextAccessor;
            this.clock = clock;
            this.formattingHelper = formattingHelper;
            this.identityServerTools = identityServerTools;
        }

        #region User-Management

        /// <summary>
        /// Resolves a user by id when the input parses as a Guid, otherwise by username and then by
        /// email. Guid.TryParse also accepts the 32-digit "n" form used for imported users. So
        /// "jdoe" tries name then email, while a Guid string tries only the id. It throws
        /// NotExistsException rather than returning null.
        /// </summary>
        public async Task<User> GetUserAsync(string userId)
        {
            User user = null;
            if (Guid.TryParse(userId, out _))
            {
                user = await this.userManager.FindByIdAsync(userId);
            }
            else
            {
                user = await this.userManager.FindByNameAsync(userId);
                if (user == null)
                {
                    user = await this.userManager.FindByEmailAsync(userId);
                }
            }

            if (user == null)
                throw new NotExistsException($"A user with the id or username '{userId}' couldn't be found!");

            return user;
        }

        /// <summary>
        /// Unlike GetUserAsync, a miss returns null instead of throwing.
        /// </summary>
        public async Task<User> FindUserAsync(string search)
        {
            User user = null;
            if (Guid.TryParse(search, out _))
            {
                user = await this.userManager.FindByIdAsync(search);
            }
            else
            {
                // Wrapping the term in % turns it into a contains-match, so "doe" becomes "%doe%"
                // and can hit "jdoe" as username or "John Doe" as full name. The first row the
                // database returns wins, because no ordering is applied.
                var searchPattern = "%" + search + "%";
                user = await this.domainContext.Users.Where(u =>
                                                      EF.Functions.Like(u.UserName, searchPattern)
                                                      || EF.Functions.Like(u.Fullname, searchPattern)
                                                      || EF.Functions.Like(u.Email, searchPattern))
                                                  .FirstOrDefaultAsync();
            }

            return user;
        }

        /// <summary>
        /// The user is created without a password first, reloaded, and only then given a password.
        /// If the password is rejected, the fresh user is deleted, so no account remains without a
        /// password. An AlreadyExistsException is raised when the username is taken.
        /// </summary>
        public async Task<User> CreateUserAsync(string username, string email, string firstname, string lastname, string password, bool isEnabled, string[] roles)
        {
            var existingUser = await this.userManager.FindByNameAsync(username);
            if (existingUser != null)
                throw new AlreadyExistsException($"A user with the username '{username}' already exists!");

            // Normalized fields are filled here by upper-casing and trimming, so "  jdoe " is
            // stored as "jdoe" with the normalized form "JDOE".
            var user = new User
            {
                Id = Guid.NewGuid().ToString(),
                UserName = username.Trim(),
                Email = email.Trim(),
                EmailConfirmed = false,
                Firstname = firstname,
                Lastname = lastname,
                IsEnabled = isEnabled,
                NormalizedEmail = email.ToUpper().Trim(),
                NormalizedUserName = username.ToUpper().Trim(),
            };
            user.Fullname = this.formattingHelper.FormatUserFullname(user);

            IdentityResult result = await this.userManager.CreateAsync(user);
            if (!result.Succeeded)
            {
                var errors = result.Errors.Select(e => $"{e.Code}: {e.Description}").ToList();
                var errorsText = String.Join(" | ", errors);

                throw new Exception($"Couldn't create the user because one or more errors occured: {errorsText}");
            }

            // Reloads through the user manager so later Identity calls work on the stored entity.
            user = await this.userManager.FindByIdAsync(user.Id);

            result = await this.userManager.AddPasswordAsync(user, password);
            if (!result.Succeeded)
            {
                var errors = result.Errors.Select(e => $"{e.Code}: {e.Description}").ToList();
                var errorsText = String.Join(" | ", errors);

                await this.userManager.DeleteAsync(user);
                throw new Exception($"Couldn't set the users password because one or more errors occured: {errorsText}");
            }

            // Roles are synchronized only when at least one is given. Errors from
            // SetUserRolesAsync surface after the user and password are already stored.
            if (roles != null && roles.Length > 0)
            {
                await this.SetUserRolesAsync(user.Id, roles.ToList());
            }

            return user;
        }

        /// <summary>
        /// Overwrites name, email, names and enabled flag for an existing id. A blank password
        /// keeps the current one. A null or empty roles array keeps the current roles.
        /// </summary>
        public async Task<User> UpdateUserAsync(string userId, string username, string email, string firstname, string lastname, string password, bool isEnabled, string[] roles)
        {
            User user = await this.userManager.FindByIdAsync(userId);
            if (user == null)
                throw new NotExistsException($"A user with the id '{userId}' doesn't exist!");

            var userWithSameName = await this.userManager.FindByNameAsync(username);
            // Finding the same username on this very user is allowed, so renaming to an unchanged
            // name passes.
            if (userWithSameName != null && (user.Id != userWithSameName.Id))
                throw new AlreadyExistsException($"Another user with the same username already exists!");

            user.UserName = username.Trim();
            user.NormalizedUserName = username.ToUpper().Trim();
            user.Email = email.Trim();
            user.NormalizedEmail = email.ToUpper().Trim();
            user.Firstname = firstname;
            user.Lastname = lastname;
            user.IsEnabled = isEnabled;
            user.Fullname = this.formattingHelper.FormatUserFullname(user);

            IdentityResult result = await this.userManager.UpdateAsync(user);
            if (!result.Succeeded)
            {
                var errors = result.Errors.Select(e => $"{e.Code}: {e.Description}").ToList();
                var errorsText = String.Join(" | ", errors);

                throw new Exception($"Couldn't update the user because one or more errors occured: {errorsText}");
            }

            user = await this.userManager.FindByIdAsync(user.Id);
            if (!String.IsNullOrWhiteSpace(password))
            {
                // A freshly generated reset token lets the password be replaced without knowing
                // the old one.
                result = await this.userManager.ResetPasswordAsync(user, await this.userManager.GeneratePasswordResetTokenAsync(user), password);
                if (!result.Succeeded)
                {
                    var errors = result.Errors.Select(e => $"{e.Code}: {e.Description}").ToList();
                    var errorsText = String.Join(" | ", errors);

                    throw new Exception($"Couldn't set the users password because one or more errors occured: {errorsText}");
                }
            }

            // A non-empty array replaces the whole role set, because SetUserRolesAsync both
            // removes and adds roles.
            if (roles != null && roles.Length > 0)
            {
                await this.SetUserRolesAsync(user.Id, roles.ToList());
            }

            return user;
        }

        /// <summary>
        /// Looks up strictly by id and throws NotExistsException for an unknown id. Identity delete
        /// errors are thrown as one combined message.
        /// </summary>
        public async Task DeleteUserAsync(string userId)
        {
            User user = await this.userManager.FindByIdAsync(userId);
            if (user == null)
                throw new NotExistsException($"A user with the userId '{userId}' couldn't be found!");


            IdentityResult result = await this.userManager.DeleteAsync(user);
            if (!result.Succeeded)
            {
                var errors = result.Errors.Select(e => $"{e.Code}: {e.Description}").ToList();
                var errorsText = String.Join(" | ", errors);

                throw new Exception($"Couldn't delete the user because one or more errors occured: {errorsText}");
            }
        }

        /// <summary>
        /// Checks by id only, so a username or email passed here yields false.
        /// </summary>
        public async Task<bool> UserExistsAsync(string userId)
        {
            User user = await this.userManager.FindByIdAsync(userId);
            return (user != null);
        }

        /// <summary>
        /// Fetches the account from the directory service and stores it as a local, enabled user
        /// with ImportSource "LDAP" and no password. The user gets the "User" role. A second import
        /// of the same directory id is rejected with AlreadyExistsException.
        /// </summary>
        public async Task<User> ImportUserFromDirectoryAsync(string loginname)
        {
            var userinfo = await this.directoryService.GetUserInformationAsync(loginname);

            // check if user has already been imported
            if (domainContext.Users.Any(u => u.ImportId.Equals(userinfo.Id)))
            {
                throw new AlreadyExistsException($"The user '{loginname}' has already been imported before!");
            }

            User user;
            try
            {
                // The entity is written straight into DomainContext instead of going through
                // UserManager.CreateAsync. For that reason the normalized names, concurrency stamp
                // and security stamp are set by hand here.
                user = new User
                {
                    UserName = userinfo.LoginName,
                    NormalizedUserName = userinfo.LoginName?.ToUpper(),
                    Id = Guid.NewGuid().ToString("n"),
                    AccessFailedCount = 0,
                    ConcurrencyStamp = Guid.NewGuid().ToString("n"),
                    Email = userinfo.Email,
                    NormalizedEmail = userinfo.Email?.ToUpper(),
                    EmailConfirmed = false,
                    Firstname = userinfo.Firstname,
                    Lastname = userinfo.Lastname,
                    LockoutEnabled = false,
                    SecurityStamp = Guid.NewGuid().ToString("n"),
                    TwoFactorEnabled = false,
                    IsEnabled = true,
                    ImportId = userinfo.Id,
                    ImportSource = "LDAP"
                };
                user.Fullname = this.formattingHelper.FormatUserFullname(user);

                this.domainContext.Users.Add(user);
                await this.domainContext.SaveChangesAsync();
                // Reloading through the user manager is needed before AddToRoleAsync, and the
                // second reload returns the user as stored after the role was added.
                user = await this.userManager.FindByIdAsync(user.Id);
                await this.userManager.AddToRoleAsync(user, "User");
                user = await this.userManager.FindByIdAsync(user.Id);
            }
            catch (Exception ex)
            {
                // Logs the failure and rethrows the original exception unchanged, so callers still
                // see the same type.
                this.logger.Error(ex, "An error occured while creating the imported user!");
                throw;
            }


            return user;
        }

        /// <summary>
        /// Builds an unsaved preview User from directory data with no Id. Nothing is written to any
        /// store.
        /// </summary>
        public async Task<User> SearchUserInDirectoryAsync(string loginname)
        {
            var userinfo = await this.directoryService.GetUserInformationAsync(loginname);
            var user = new User
            {
                UserName = userinfo.LoginName,
                NormalizedUserName = userinfo.LoginName?.ToUpper(),
                Email = userinfo.Email,
                NormalizedEmail = userinfo.Email?.ToUpper(),
                EmailConfirmed = false,
                Firstname = userinfo.Firstname,
                Lastname = userinfo.Lastname,
                ImportId = userinfo.Id,
                ImportSource = "LDAP"
            };
            return user;
        }

        /// <summary>
        /// Makes the user's roles equal roleNames in two passes. First it removes every current
        /// role that is absent from the list, then it adds each listed role the user lacks.
        /// Example: current {Admin, User} and list ["user", "Editor"] removes Admin, keeps User,
        /// and adds Editor.
        /// </summary>
        public async Task SetUserRolesAsync(string userId, List<string> roleNames)
        {
            var user = await this.userManager.FindByIdAsync(userId);
            if (user == null)
                throw new NotExistsException($"A user with the userId '{userId}' couldn't be found!");

            var userRolesExisting = await this.userManager.GetRolesAsync(user);
            foreach (var userRole in userRolesExisting)
            {
                // The match ignores case, so "user" keeps an existing "User" role. An empty list
                // therefore strips every role.
                var needToDelete = !roleNames.Any(rn => rn.Equals(userRole, StringComparison.InvariantCultureIgnoreCase));
                if (needToDelete)
                {
                    var roleRemovedResult = await this.userManager.RemoveFromRoleAsync(user, userRole);
                    if (roleRemovedResult.Succeeded == false)
                    {
                        var errors = roleRemovedResult.Errors.Select(e => $"{e.Code}: {e.Description}").ToList();
                        var errorsText = String.Join(" | ", errors);

                        throw new Exception($"Couldn't remove role from user because one or more errors occured: {errorsText}");
                    }
                }
            }

            foreach (var roleName in roleNames)
            {
                var role = await this.roleManager.FindByNameAsync(roleName);
                // An unknown role name aborts with NotExistsException, but any removals from the
                // first pass have already been applied.
                if (role == null)
                    throw new NotExistsException($"A role with the name '{roleName}' couldn't be found!");

                // role.Name is used instead of the caller's spelling, so the stored casing is what
                // gets assigned.
                var userHasRole = await this.userManager.IsInRoleAsync(user, role.Name);
                if (!userHasRole)
                {
                    var roleAddedResult = await this.userManager.AddToRoleAsync(user, role.Name);
                    if (roleAddedResult.Succeeded == false)
                    {
                        var errors = roleAddedResult.Errors.Select(e => $"{e.Code}: {e.Description}").ToList();
                        var errorsText = String.Join(" | ", errors);

                        throw new Exception($"Couldn't add role to user because one or more errors occured: {errorsText}");
                    }
                }
            }
        }

        /// <summary>
        /// Adds one role. Unlike SetUserRolesAsync, it treats an existing assignment as an error
        /// and throws AlreadyExistsException.
        /// </summary>
        public async Task SetUserRoleAsync(string userId, string roleName)
        {
            var user = await this.userManager.FindByIdAsync(userId);
            if (user == null)
                throw new NotExistsException($"A user with the userId '{userId}' couldn't be found!");

            var role = await this.roleManager.FindByNameAsync(roleName);
            if (role == null)
                throw new NotExistsException($"A role with the name '{roleName}' couldn't be found!");

            var userHasRole = await this.userManager.IsInRoleAsync(user, role.Name);
            if (userHasRole == true)
                throw new AlreadyExistsException($"The role '{role.Name}' has already been assigend to the user '{user.Id}'.");

            var roleAddedResult = await this.userManager.AddToRoleAsync(user, role.Name);
            if (roleAddedResult.Succeeded == false)
            {
                var errors = roleAddedResult.Errors.Select(e => $"{e.Code}: {e.Description}").ToList();
                var errorsText = String.Join(" | ", errors);

                throw new Exception($"Couldn't add role to user because one or more errors occured: {errorsText}");
            }
        }

        /// <summary>
        /// Removes one role and throws NotExistsException when the user, the role or the assignment
        /// is missing.
        /// </summary>
        public async Task UnsetUserRoleAsync(string userId, string roleName)
        {
            var user = await this.userManager.FindByIdAsync(userId);
            if (user == null)
                throw new NotExistsException($"A user with the userId '{userId}' couldn't be found!");

            var role = await this.roleManager.FindByNameAsync(roleName);
            if (role == null)
                throw new NotExistsException($"A role with the name '{roleName}' couldn't be found!");

            var userHasRole = await this.userManager.IsInRoleAsync(user, role.Name);
            if (userHasRole == false)
                throw new NotExistsException($"The role '{role.Name}' has not been assigend to the user '{user.Id}'.");

            var roleRemovedResult = await this.userManager.RemoveFromRoleAsync(user, role.Name);
            if (roleRemovedResult.Succeeded == false)
            {
                var errors = roleRemovedResult.Errors.Select(e => $"{e.Code}: {e.Description}").ToList();
                var errorsText = String.Join(" | ", errors);

                throw new Exception($"Couldn't remove role from user because one or more errors occured: {errorsText}");
            }
        }

        #endregion
        #region API-Client-Management

        /// <summary>
        /// Loads every client with its grant types, scopes, redirect URIs and claims eagerly.
        /// Client secrets are not included.
        /// </summary>
        public async Task<List<Client>> GetAllApiClientsAsync()
        {
            var clients = await this.configDb.Clients.Include(c => c.AllowedGrantTypes)
                                                     .Include(c => c.AllowedScopes)
                                                     .Include(c => c.RedirectUris)
                                                     .Include(c => c.Claims)
                                                     .ToListAsync();

            return clients;
        }

        /// <summary>
        /// Returns null for an unknown clientId instead of throwing.
        /// </summary>
        public async Task<Client> GetApiClientByClientIdAsync(string clientId)
        {
            var client = await this.configDb.Clients.Include(c => c.AllowedGrantTypes)
                                                    .Include(c => c.AllowedScopes)
                                                    .Include(c => c.RedirectUris)
                                                    .Include(c => c.Claims)
                                                    .FirstOrDefaultAsync(c => c.ClientId.Equals(clientId));

            return client;
        }

        /// <summary>
        /// Creates an enabled client for one of two grant types and stores it with its grant type,
        /// a hashed generated secret, redirect URIs, scopes and role claims. The clear secret is
        /// returned only in the tuple and cannot be read back later, because only its hash is
        /// stored. The redirect, scope and role lists must be non-null.
        /// </summary>
        public async Task<(Client Client, string ClearSecret)> CreateApiClientAsync(
            string name,
            string description,
            string clientId,
            string grantType,
            int accessTokenLifetime,
            List<string> clientRedirectUris,
            List<string> scopes,
            List<string> roles)
        {
            try
            {
                // check for valid grant-types
                if (grantType != "authorization_code" && grantType != "client_credentials")
                {
                    throw new ArgumentException($"The grant-type '{grantType} is not supported.");
                }

                bool allowRememberConsent = true;
                bool requireConsent = false;

                // Authorization-code clients must ask for consent every time and cannot remember
                // it. Client-credentials clients skip consent.
                if (grantType == "authorization_code")
                {
                    allowRememberConsent = false;
                    requireConsent = true;
                }

                var client = new Client
                {
                    ClientName = name,
                    Description = description,
                    ClientId = clientId,
                    AccessTokenLifetime = 86400 * accessTokenLifetime,
                    AccessTokenType = (int)AccessTokenType.Reference,
                    AbsoluteRefreshTokenLifetime = 2592000,
                    AllowAccessTokensViaBrowser = true,
                    AllowOfflineAccess = false,
                    AllowPlainTextPkce = false,
                    AllowRememberConsent = allowRememberConsent,
                    AlwaysIncludeUserClaimsInIdToken = false,
                    AlwaysSendClientClaims = false,
                    AuthorizationCodeLifetime = 300,
                    BackChannelLogoutSessionRequired = true,
                    BackChannelLogoutUri = null,
                    ClientClaimsPrefix = null,
                    ClientUri = null,
                    ConsentLifetime = null,
                    EnableLocalLogin = true,
                    Enabled = true,
                    FrontChannelLogoutSessionRequired = true,
                    FrontChannelLogoutUri = null,
                    IdentityTokenLifetime = 300,
                    IncludeJwtId = false,
                    LogoUri = null,
                    PairWiseSubjectSalt = null,
                    ProtocolType = "oidc",
                    RefreshTokenExpiration = (int)TokenExpiration.Absolute,
                    RefreshTokenUsage = (int)TokenUsage.OneTimeOnly,
                    RequireClientSecret = true,
                    RequireConsent = requireConsent,
                    RequirePkce = false,
                    SlidingRefreshTokenLifetime = 1296000,
                    UpdateAccessTokenClaimsOnRefresh = true
                };

                // The client is attached before its child collections are set. The single
                // SaveChangesAsync at the end then inserts the client and all of its rows
                // together.
                this.configDb.Clients.Add(client);

                client.AllowedGrantTypes = new List<ClientGrantType>
                {
                    new ClientGrantType
                    {
                        GrantType = grantType
                    }
                };

                // The secret is a new Guid in 32-digit hex form. Its Sha256 extension result is
                // what IdentityServer compares against on shared-secret validation.
                string clientSecret = Guid.NewGuid().ToString("n");
                var hashedClientSecret = clientSecret.Sha256();
                client.ClientSecrets = new List<ClientSecret>
                {
                    new ClientSecret
                    {
                        Type = IdentityServerConstants.SecretTypes.SharedSecret,
                        Value = hashedClientSecret,
                    }
                };

                client.RedirectUris = clientRedirectUris.Select(u => new ClientRedirectUri
                {
                    RedirectUri = u
                })
                .ToList();

                client.AllowedScopes = scopes.Select(s => new ClientScope
                {
                    Scope = s
                })
                .ToList();

                client.Claims = roles.Select(r =>
                {
                    // roles need to be in lowercase. otherwise
                    // the conditions [Authorize(Roles = "user")] 
                    // and [Authorize(Roles = "user")] won't work.
                    if (r == "Admin")
                    {
                        r = "admin";
                    }

                    if (r == "User")
                    {
                        r = "user";
                    }

                    return new ClientClaim
                    {
                        Type = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role",
                        Value = r
                    };
                })
                .ToList();

                await this.configDb.SaveChangesAsync();

                return (client, clientSecret);
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Overwrites name, description, enabled flag and lifetime, with the lifetime again given
        /// in days. Grant types, scopes, secrets and claims are untouched. The name must be
        /// non-null because it is trimmed.
        /// </summary>
        public async Task<Client> UpdateApiClientAsync(string clientId, string name, string description, bool isEnabled, List<string> clientRedirectUris, int accessTokenLifetime)
        {
            var client = await this.configDb.Clients.Include(c => c.RedirectUris)
                                                    .FirstOrDefaultAsync(c => c.ClientId.Equals(clientId));

            if (client == null)
            {
                throw new NotExistsException($"An ApiClient with the ClientID={clientId} couldn't be found!");
            }

            client.ClientName = name.Trim();
            client.Description = description;
            client.Enabled = isEnabled;
            client.AccessTokenLifetime = 86400 * accessTokenLifetime;

            // A null list keeps the current redirect URIs. Any non-null list replaces them all,
            // and an empty list clears them.
            if (clientRedirectUris != null)
            {
                if (client.RedirectUris.Count > 0)
                {
                    // Old redirect rows are removed explicitly before the new list is assigned, so
                    // they are deleted rather than left behind when the collection is swapped.
                    this.configDb.RemoveRange(client.RedirectUris);
                }

                client.RedirectUris = clientRedirectUris.Select(u => new ClientRedirectUri
                {
                    RedirectUri = u
                })
                .ToList();
            }

            await this.configDb.SaveChangesAsync();

            return client;
        }

        /// <summary>
        /// Throws NotExistsException for an unknown clientId. Otherwise it removes the client and
        /// saves at once.
        /// </summary>
        public async Task DeleteApiClientAsync(string clientId)
        {
            try
            {
                var client = await this.configDb.Clients.FirstOrDefaultAsync(c => c.ClientId.Equals(clientId));

                if (client == null)
                {
                    throw new NotExistsException($"An ApiClient with the ClientID={clientId} couldn't be found!");
                }

                this.configDb.Remove(client);

                await this.configDb.SaveChangesAsync();
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Gets a client-credentials access token for an existing, enabled client by posting to
        /// this server's own token endpoint. The secret is not checked here; the token endpoint
        /// validates it. Every failure, including an unknown or disabled client, reaches the caller
        /// wrapped in a plain Exception whose message carries the collected debug details.
        /// </summary>
        public async Task<string> IssueClientTokenAsync(string clientId, string clientSecret, string scope)
        {
            var debugInfos = new StringBuilder();
            debugInfos.AppendLine($"clientId = {clientId}");
            // The secret is masked as "***" or "<empty>" so it never appears in exception
            // messages.
            debugInfos.AppendLine($"clientSecret = {(String.IsNullOrEmpty(clientSecret) ? "<empty>" : "***")}");
            debugInfos.AppendLine($"scope = {scope}");

            try
            {
                var client = await this.configDb.Clients.Include(c => c.AllowedScopes)
                    .FirstOrDefaultAsync(c => c.ClientId.Equals(clientId));

                if (client == null)
                {
                    throw new NotExistsException($"A client with client-ID '{clientId}' couldn't be found!");
                }

                if (!client.Enabled)
                {
                    throw new Exception($"The client with client-ID '{clientId}' is disabled!");
                }

                try
                {
                    // The endpoint is derived from the issuer URI of the current request. This
                    // requires an active HttpContext, which means the method works only inside a
                    // request.
                    var tokenEndpointUrl = this.contextAccessor.HttpContext.GetIdentityServerIssuerUri() + "/connect/token";
                    debugInfos.AppendLine($"tokenEndpointUrl = {tokenEndpointUrl}");

                    var protocolType = System.Net.ServicePointManager.SecurityProtocol;
                    debugInfos.AppendLine($"SecurityProtocol = {protocolType}");
                    // Adds TLS 1.2 to the process-wide enabled protocols while keeping the ones
                    // already set. The earlier value is recorded in the debug details.
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

                    using var httpClient = new System.Net.Http.HttpClient();
                    var tokenClient = new TokenClient(httpClient, new TokenClientOptions { Address = tokenEndpointUrl, ClientId = clientId, ClientSecret = clientSecret });
                    var tokenResponse = await tokenClient.RequestClientCredentialsTokenAsync(scope);

                    if (tokenResponse.IsError)
                    {
                        // The error string from the token response becomes the innermost exception
                        // message, and both catch blocks below wrap it.
                        throw new Exception(tokenResponse.Error);
                    }

                    return tokenResponse.AccessToken;
                }
                catch (Exception ex)
                {
                    throw new Exception("An exception occured while issuing the client JWT token from identity-server!", ex);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"An unhandled exception occured while issuing a client-token for client-ID '{clientId}'! {debugInfos.ToString()}", ex);
            }
        }
        #endregion

        #region Access-Control

        /// <summary>
        /// Null-safe at every step, so this returns false outside a request instead of throwing.
        /// </summary>
        public Task<bool> HasIdentityAsync()
        {
            return Task.FromResult(this.contextAccessor.HttpContext?.User?.Identity != null);
        }

        /// <summary>
        /// Assumes a current HttpContext and dereferences it directly.
        /// </summary>
        public Task<IIdentity> GetIdentityAsync()
        {
            return Task.FromResult(this.contextAccessor.HttpContext.User.Identity);
        }

        /// <summary>
        /// When no identity is passed, the request's identity is used. It must be a ClaimsIdentity,
        /// and both claim type and value must match.
        /// </summary>
        public async Task<bool> HasClaimAsync(string claimType, string claimValue, ClaimsIdentity identity = null)
        {
            if (identity == null)
            {
                var tmpIdentity = await this.GetIdentityAsync();
                identity = tmpIdentity as ClaimsIdentity;
            }

            return identity.HasClaim(claimType, claimValue);
        }

        /// <summary>
        /// Reads the first usertype claim and accepts only "user" or "client". A missing claim or
        /// any other value throws, so callers never get null.
        /// </summary>
        public async Task<string> GetUserTypeAsync(ClaimsIdentity identity = null)
        {
            if (identity == null)
            {
                var tmpIdentity = await this.GetIdentityAsync();
                identity = tmpIdentity as ClaimsIdentity;
            }

            var claim = identity.FindFirst(CustomClaimTypes.UserType);
            if (claim == null)
            {
                throw new Exception("There's no usertype-claim on the identity-object!");
            }

            var userType = claim.Value;
            if (userType != "user" && userType != "client")
            {
                throw new Exception($"Invalid user-type '{userType}'!");
            }

            return userType;
        }

        /// <summary>
        /// Throws instead of returning false when the identity has no valid usertype claim, because
        /// the check is delegated to GetUserTypeAsync.
        /// </summary>
        public async Task<bool> IsUserAsync(ClaimsIdentity identity = null)
        {
            var userType = await this.GetUserTypeAsync(identity);

            return userType.Equals("user");
        }

        public async Task<bool> IsClientAsync(ClaimsIdentity identity = null)
        {
            var userType = await this.GetUserTypeAsync(identity);

            return userType.Equals("client");
        }

        /// <summary>
        /// Returns the subject id claim of the given identity, or of the request's identity when
        /// none is passed.
        /// </summary>
        public async Task<string> GetUserIdAsync(ClaimsIdentity identity = null)
        {
            if (identity == null)
            {
                var tmpIdentity = await this.GetIdentityAsync();
                identity = tmpIdentity as ClaimsIdentity;
            }

            string userId = identity.GetSubjectId();

            return userId;
        }

        /// <summary>
        /// Client callers are credited to the fixed system user id, and user callers to their own
        /// subject id. An identity without a usertype claim makes this throw through IsClientAsync.
        /// </summary>
        public async Task<string> GetExecutingUserIdAsync()
        {
            string userId = String.Empty;

            if (await this.IsClientAsync())
            {
                userId = Common.Constants.Common.SystemUserId;
            }
            else
            {
                userId = await this.GetUserIdAsync();
            }

            return userId;
        }

        #endregion
    }
}
