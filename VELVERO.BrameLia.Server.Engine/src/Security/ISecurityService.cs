/*
 * Declares user and API client administration built on IdentityServer4 entities, plus queries
 * about the current caller. Users are read, found, created, updated, deleted, imported from or
 * searched in a directory, and given roles. Clients are created, updated, deleted and issued
 * tokens, and the identity checks read claims.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using IdentityServer4.EntityFramework.Entities;

namespace VELVERO.BrameLia.Server.Engine.Security
{
    public interface ISecurityService
    {
        Task<User> GetUserAsync(string userId);
        Task<User> FindUserAsync(string search);
        /// <summary>
        /// An update takes the full set of user fields, including the password, the enabled flag
        /// and a roles array.
        /// </summary>
        Task<User> UpdateUserAsync(string userId, string username, string email, string firstname, string lastname, string password, bool isEnabled, string[] roles);
        Task<User> CreateUserAsync(string username, string email, string firstname, string lastname, string password, bool isEnabled, string[] roles);
        Task DeleteUserAsync(string userId);
        Task<bool> UserExistsAsync(string userId);
        Task<User> ImportUserFromDirectoryAsync(string loginname);
        Task<User> SearchUserInDirectoryAsync(string loginname);
        Task SetUserRolesAsync(string userId, List<string> roleNames);
        Task SetUserRoleAsync(string userId, string roleName);
        Task UnsetUserRoleAsync(string userId, string roleName);
        Task<List<Client>> GetAllApiClientsAsync();
        Task<Client> GetApiClientByClientIdAsync(string clientId);
        /// <summary>
        /// Returns the created client together with its secret in clear text, as a named tuple.
        /// </summary>
        Task<(Client Client, string ClearSecret)> CreateApiClientAsync(string name, string description, string clientId, string grantType, int accessTokenLifetime, List<string> clientRedirectUris, List<string> scopes, List<string> roles);
        Task<Client> UpdateApiClientAsync(string clientId, string name, string description, bool isEnabled, List<string> clientRedirectUris, int accessTokenLifetime);
        Task DeleteApiClientAsync(string clientId);
        Task<string> IssueClientTokenAsync(string clientId, string clientSecret, string scope);
        Task<bool> HasIdentityAsync();
        Task<IIdentity> GetIdentityAsync();
        /// <summary>
        /// Each identity query takes an optional ClaimsIdentity; null, the default, leaves the
        /// choice of identity to the implementation.
        /// </summary>
        Task<bool> HasClaimAsync(string claimType, string claimValue, ClaimsIdentity identity = null);
        Task<string> GetUserTypeAsync(ClaimsIdentity identity = null);
        Task<bool> IsUserAsync(ClaimsIdentity identity = null);
        Task<bool> IsClientAsync(ClaimsIdentity identity = null);
        Task<string> GetUserIdAsync(ClaimsIdentity identity = null);
        /// <summary>
        /// Unlike GetUserIdAsync, this call takes no identity argument.
        /// </summary>
        Task<string> GetExecutingUserIdAsync();
    }
}
