/*
 * Stand-in for the client and resource stores of IdentityServer4.EntityFramework 3.0.0 (ClientStore and
 * ResourceStore), whose AutoMapper mappers throw on .NET 10. These read the same ConfigurationDbContext and
 * convert its entities to the IdentityServer4 models by hand, with what issuing tokens to clients with
 * client credentials needs: client id, name, secrets, grant types, scopes, claims (with their prefix and
 * AlwaysSendClientClaims), access token lifetime and type, enabled; API resources with their secrets, scopes
 * and user claims; identity resources with their user claims.
 * Registered with AddClientStore<ConfigurationDbClientStore>() and AddResourceStore<ConfigurationDbResourceStore>()
 * after AddConfigurationStore(...).
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityServer4.EntityFramework.DbContexts;
using IdentityServer4.Models;
using IdentityServer4.Stores;
using Microsoft.EntityFrameworkCore;
using Entities = IdentityServer4.EntityFramework.Entities;

namespace VELVERO.BrameLia.Stubs
{
    /// <summary>
    /// Finds the clients of the <see cref="ConfigurationDbContext"/>.
    /// </summary>
    public class ConfigurationDbClientStore : IClientStore
    {
        private readonly ConfigurationDbContext context;

        public ConfigurationDbClientStore(ConfigurationDbContext context)
        {
            this.context = context;
        }

        public async Task<Client> FindClientByIdAsync(string clientId)
        {
            var client = await context.Clients
                .Include(c => c.ClientSecrets)
                .Include(c => c.AllowedGrantTypes)
                .Include(c => c.AllowedScopes)
                .Include(c => c.Claims)
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.ClientId == clientId);

            if (client == null)
            {
                return null;
            }

            // Unlike the EntityFramework ClientStore, which maps every column, only these
            // properties are copied. Redirect URIs, CORS origins, client properties, consent and
            // refresh-token settings keep the Client model's defaults.
            return new Client
            {
                ClientId = client.ClientId,
                ClientName = client.ClientName,
                Description = client.Description,
                Enabled = client.Enabled,
                ProtocolType = client.ProtocolType,
                RequireClientSecret = client.RequireClientSecret,
                ClientSecrets = client.ClientSecrets.Select(s => new Secret
                {
                    Type = s.Type,
                    Value = s.Value,
                    Description = s.Description,
                    Expiration = s.Expiration
                }).ToList(),
                AllowedGrantTypes = client.AllowedGrantTypes.Select(g => g.GrantType).ToList(),
                AllowedScopes = client.AllowedScopes.Select(s => s.Scope).ToList(),
                Claims = client.Claims.Select(c => new Claim(c.Type, c.Value)).ToList(),
                AlwaysSendClientClaims = client.AlwaysSendClientClaims,
                ClientClaimsPrefix = client.ClientClaimsPrefix,
                AccessTokenLifetime = client.AccessTokenLifetime,
                AccessTokenType = (AccessTokenType)client.AccessTokenType,
                IncludeJwtId = client.IncludeJwtId
            };
        }
    }

    /// <summary>
    /// Finds the API and identity resources of the <see cref="ConfigurationDbContext"/>.
    /// </summary>
    public class ConfigurationDbResourceStore : IResourceStore
    {
        private readonly ConfigurationDbContext context;

        public ConfigurationDbResourceStore(ConfigurationDbContext context)
        {
            this.context = context;
        }

        public async Task<IEnumerable<IdentityResource>> FindIdentityResourcesByScopeAsync(IEnumerable<string> scopeNames)
        {
            var names = scopeNames.ToList();
            var resources = await identityResources().Where(r => names.Contains(r.Name)).ToListAsync();
            return resources.Select(toModel).ToList();
        }

        public async Task<IEnumerable<ApiResource>> FindApiResourcesByScopeAsync(IEnumerable<string> scopeNames)
        {
            var names = scopeNames.ToList();
            var resources = await apiResources().Where(r => r.Scopes.Any(s => names.Contains(s.Name))).ToListAsync();
            return resources.Select(toModel).ToList();
        }

        public async Task<ApiResource> FindApiResourceAsync(string name)
        {
            var resource = await apiResources().FirstOrDefaultAsync(r => r.Name == name);
            return resource == null ? null : toModel(resource);
        }

        public async Task<Resources> GetAllResourcesAsync()
        {
            var identity = await identityResources().ToListAsync();
            var api = await apiResources().ToListAsync();
            return new Resources(identity.Select(toModel), api.Select(toModel));
        }

        private IQueryable<Entities.IdentityResource> identityResources()
        {
            return context.IdentityResources
                .Include(r => r.UserClaims)
                .AsNoTracking();
        }

        private IQueryable<Entities.ApiResource> apiResources()
        {
            return context.ApiResources
                .Include(r => r.Secrets)
                .Include(r => r.UserClaims)
                .Include(r => r.Scopes).ThenInclude(s => s.UserClaims)
                .AsNoTracking();
        }

        /// <summary>
        /// Resource Properties are not copied here, unlike the library's mapping.
        /// </summary>
        private static IdentityResource toModel(Entities.IdentityResource resource)
        {
            return new IdentityResource
            {
                Name = resource.Name,
                DisplayName = resource.DisplayName,
                Description = resource.Description,
                Enabled = resource.Enabled,
                Required = resource.Required,
                Emphasize = resource.Emphasize,
                ShowInDiscoveryDocument = resource.ShowInDiscoveryDocument,
                UserClaims = resource.UserClaims.Select(c => c.Type).ToList()
            };
        }

        /// <summary>
        /// As with identity resources, the Properties of API resources are left empty, whereas the
        /// library maps them.
        /// </summary>
        private static ApiResource toModel(Entities.ApiResource resource)
        {
            return new ApiResource
            {
                Name = resource.Name,
                DisplayName = resource.DisplayName,
                Description = resource.Description,
                Enabled = resource.Enabled,
                UserClaims = resource.UserClaims.Select(c => c.Type).ToList(),
                ApiSecrets = resource.Secrets.Select(s => new Secret
                {
                    Type = s.Type,
                    Value = s.Value,
                    Description = s.Description,
                    Expiration = s.Expiration
                }).ToList(),
                Scopes = resource.Scopes.Select(s => new Scope
                {
                    Name = s.Name,
                    DisplayName = s.DisplayName,
                    Description = s.Description,
                    Required = s.Required,
                    Emphasize = s.Emphasize,
                    ShowInDiscoveryDocument = s.ShowInDiscoveryDocument,
                    UserClaims = s.UserClaims.Select(c => c.Type).ToList()
                }).ToList()
            };
        }
    }
}
