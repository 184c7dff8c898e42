using Autofac;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Snippets
{
    /// <summary>
    /// Represents the default implementation of the <see cref="ISnippetManager"/> interface.
    /// </summary>
    public class SnippetManager : ISnippetManager
    {
        private readonly ILifetimeScope lifetimeScope; // The main Autofac Lifetime Scope.
        private readonly ILogger logger; // The main logger that is injected.
        private readonly DomainContext domainContext;

        /// <summary>
        /// Initializes a new instance of the <see cref="SnippetManager"/> class.
        /// </summary>
        public SnippetManager(ILifetimeScope lifetimeScope, ILogger logger, DomainContext domainContext)
        {
            this.lifetimeScope = lifetimeScope;
            this.logger = logger;
            this.domainContext = domainContext;
        }

        /// <summary>
        /// Returns all stored snippets.
        /// </summary>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation, containing a <see cref="List{Snippet}"/> instance containing all loaded <see cref="Snippet"/> instances.</returns>
        public async Task<List<Snippet>> GetAllSnippetsAsync()
        {
            try
            {
                return await domainContext.Snippets
                    .Include(sn => sn.SnippetCategory)
                    .Where(sn => !sn.IsDeleted)
                    .ToListAsync();
            }
            catch (Exception e)
            {
                throw new Exception("An exception occured while listing all snippets!", e);
            }
        }

        /// <summary>
        /// Gets all available <see cref="Snippet"/> instances for the given global ID.
        /// </summary>
        /// <param name="globalId">The global ID that identifies <see cref="Snippet"/> instances.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation, containing a <see cref="List{Snippet}"/> instance containing all loaded <see cref="Snippet"/> instances.</returns>
        public async Task<List<Snippet>> GetSnippetsByGlobalIdAsync(string globalId)
        {
            return await domainContext.Snippets
                .Where(sn => sn.GlobalId.Equals(globalId) && !sn.IsDeleted)
                .ToListAsync();
        }

        /// <summary>
        /// Gets a <see cref="Snippet"/> instance by its code.
        /// </summary>
        /// <param name="code">A unique code that identifies the <see cref="Snippet"/> that should be loaded.</param>
        /// <param name="throwOnError"><b>True</b> if an exception should be thrown if no matching <see cref="Snippet"/> is found, beside the default return value of <b>null</b>.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation, containing the requested <see cref="Snippet"/> instance.</returns>
        /// <exception cref="NotExistsException">Gets thrown if <paramref name="throwOnError"/> equals <b>true</b> and the requested <see cref="Snippet"/> was not found.</exception>
        public async Task<Snippet> GetSnippetByCodeAsync(string code, bool throwOnError = true)
        {
            // Load the snippet
            var snippet = await domainContext.Snippets
                .FirstOrDefaultAsync(sn => sn.Code.Equals(code) && !sn.IsDeleted);

            if (snippet == null)
            {
                if (throwOnError)
                {
                    throw new NotExistsException($"A snippet with the code '{code}' doesn't exists!");
                }
                return null;
            }
            else
            {
                return snippet;
            }
        }

        /// <summary>
        /// Gets a <see cref="Snippet"/> instance by its name.
        /// </summary>
        /// <param name="name">A unique name that identifies the <see cref="Snippet"/> that should be loaded.</param>
        /// <param name="throwOnError"><b>True</b> if an exception should be thrown if no matching <see cref="Snippet"/> is found, beside the default return value of <b>null</b>.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation, containing the requested <see cref="Snippet"/> instance.</returns>
        /// <exception cref="NotExistsException">Gets thrown if <paramref name="throwOnError"/> equals <b>true</b> and the requested <see cref="Snippet"/> was not found.</exception>
        public async Task<Snippet> GetSnippetByNameAsync(string name, bool throwOnError = true)
        {
            // Load the snippet
            var snippet = await domainContext.Snippets
                .FirstOrDefaultAsync(sn => sn.Name.Equals(name) && !sn.IsDeleted);

            if (snippet == null)
            {
                if (throwOnError)
                {
                    throw new NotExistsException($"A snippet with the name '{name}' doesn't exists!");
                }
                return null;
            }
            else
            {
                return snippet;
            }
        }

        /// <summary>
        /// Gets a <see cref="Snippet"/> instance by its ID.
        /// </summary>
        /// <param name="id">The unique ID that identifies the <see cref="Snippet"/> that should be loaded.</param>
        /// <param name="throwOnError"><b>True</b> if an exception should be thrown if no matching <see cref="Snippet"/> is found, beside the default return value of <b>null</b>.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation, containing the requested <see cref="Snippet"/> instance.</returns>
        /// <exception cref="NotExistsException">Gets thrown if <paramref name="throwOnError"/> equals <b>true</b> and the requested <see cref="Snippet"/> was not found.</exception>
        public async Task<Snippet> GetSnippetByIdAsync(int id, bool throwOnError = true)
        {
            // Load the snippet
            var snippet = await domainContext.Snippets
                .Include(sn => sn.SnippetCategory)
                .FirstOrDefaultAsync(sn => sn.SnippetId.Equals(id) && !sn.IsDeleted);

            if (snippet == null)
            {
                if (throwOnError)
                {
                    throw new NotExistsException($"A snippet with the ID {id} doesn't exists!");
                }
                return null;
            }
            else
            {
                return snippet;
            }
        }

        /// <summary>
        /// Creates a new <see cref="Snippet"/> instance.
        /// </summary>
        /// <param name="code">A unique code that will identify the new <see cref="Snippet"/>.</param>
        /// <param name="name">A unique name that will identify the new <see cref="Snippet"/>.</param>
        /// <param name="description">A description of the <see cref="Snippet"/>.</param>
        /// <param name="body">The body of the snippet.</param>
        /// <param name="snippetCategoryId">The ID of the related <see cref="SnippetCategory"/> instance.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation, containing the newly created <see cref="Snippet"/> instance.</returns>
        /// <exception cref="NotExistsException">Gets thrown if no matching <see cref="SnippetCategory"/> instance was found for the given ID.</exception>
        /// <exception cref="AlreadyExistsException">Gets thrown if there is already a <see cref="Snippet"/> instance created with the given <see cref="Snippet.Code"/> or <see cref="Snippet.Name"/>.</exception>
        public Task<Snippet> CreateSnippetAsync(string code, string name, string description, string body, int snippetCategoryId)
        {
            return CreateSnippetAsync(null, code, name, description, body, snippetCategoryId);
        }

        /// <summary>
        /// Creates a new <see cref="Snippet"/> instance.
        /// </summary>
        /// <param name="globalId">A global ID that allows grouping of <see cref="Snippet"/> instances.</param>
        /// <param name="code">A unique code that will identify the new <see cref="Snippet"/>.</param>
        /// <param name="name">A unique name that will identify the new <see cref="Snippet"/>.</param>
        /// <param name="description">A description of the <see cref="Snippet"/>.</param>
        /// <param name="body">The body of the snippet.</param>
        /// <param name="snippetCategoryId">The ID of the related <see cref="SnippetCategory"/> instance.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation, containing the newly created <see cref="Snippet"/> instance.</returns>
        /// <exception cref="NotExistsException">Gets thrown if no matching <see cref="SnippetCategory"/> instance was found for the given ID.</exception>
        /// <exception cref="AlreadyExistsException">Gets thrown if there is already a <see cref="Snippet"/> instance created with the given <see cref="Snippet.Code"/> or <see cref="Snippet.Name"/>.</exception>
        public async Task<Snippet> CreateSnippetAsync(string globalId, string code, string name, string description, string body, int snippetCategoryId)
        {
            // Trim the code (just to be sure)
            code = code.Trim();

            // Check if the snippet category exists
            var snippetCategory = await domainContext.SnippetCategories
                .FirstOrDefaultAsync(snc => snc.SnippetCategoryId == snippetCategoryId);

            if (snippetCategory == null)
            {
                throw new NotExistsException($"A snippet category with the ID {snippetCategoryId} doesn't exist!");
            }

            // Check if a snippet with the code already exists
            var snippet = await domainContext.Snippets
                .FirstOrDefaultAsync(sn => sn.Code.Equals(code) && !sn.IsDeleted);

            if (snippet != null)
            {
                throw new AlreadyExistsException($"A snippet with the code '{code}' already exists!");
            }

            // Check if a snippet with the name already exists
            snippet = await domainContext.Snippets
                .FirstOrDefaultAsync(sn => sn.Name.Equals(name) && !sn.IsDeleted);

            if (snippet != null)
            {
                throw new AlreadyExistsException($"A snippet with the name '{name}' already exists!");
            }

            // Create the new snippet in our app database
            var s = new Snippet()
            {
                GlobalId = globalId,
                Code = code,
                Name = name,
                Description = description,
                Body = body,
                SnippetCategoryId = snippetCategoryId,
                IsDeleted = false,
                CreatedAt = DateTime.UtcNow
            };
            domainContext.Snippets.Add(s);

            // Save the changes to the domain context
            await domainContext.SaveChangesAsync();

            return s;
        }

        /// <summary>
        /// Updates a matching <see cref="Snippet"/> instance with the given parameters.
        /// </summary>
        /// <param name="snippetId">The unique ID of the <see cref="Snippet"/> instance that should be updated.</param>
        /// <param name="code">An updated unique code that will identify the <see cref="Snippet"/>.</param>
        /// <param name="name">An updated unique name that will identify the <see cref="Snippet"/>.</param>
        /// <param name="description">An updated description of the <see cref="Snippet"/>.</param>
        /// <param name="body">The updated body of the <see cref="Snippet"/>.</param>
        /// <param name="snippetCategoryId">The ID of the related <see cref="SnippetCategory"/> instance.</param>
        /// <param name="globalId">A global ID that allows grouping of <see cref="Snippet"/> instances.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation, containing the updated <see cref="Snippet"/> instance.</returns>
        /// <exception cref="NotExistsException">Gets thrown if no matching <see cref="Snippet"/> or <see cref="SnippetCategory"/> instance was found for the given parameters.</exception>
        /// <exception cref="AlreadyExistsException">Gets thrown if there is already a <see cref="Snippet"/> instance created with the given <see cref="Snippet.Code"/> or <see cref="Snippet.Name"/>.</exception>
        public async Task<Snippet> UpdateSnippetAsync(int snippetId, string code, string name, string description, string body, int snippetCategoryId, string globalId = null)
        {
            // Trim the code (just to be sure)
            code = code.Trim();

            // Check if the snippet category exists
            var snippetCategory = await domainContext.SnippetCategories
                .FirstOrDefaultAsync(snc => snc.SnippetCategoryId == snippetCategoryId);

            if (snippetCategory == null)
            {
                throw new NotExistsException($"A snippet category with the ID {snippetCategoryId} doesn't exist!");
            }

            // Check if the snippet already exists
            var snippet = await domainContext.Snippets
                .FirstOrDefaultAsync(sn => sn.SnippetId.Equals(snippetId) && !sn.IsDeleted);

            if (snippet == null)
            {
                throw new NotExistsException($"The snippet with the ID {snippetId} either doesn't exists or as deleted!");
            }

            // Check if the snippet's new code already exists
            var otherSnippet = await domainContext.Snippets
                .FirstOrDefaultAsync(sn => sn.SnippetId != snippetId && sn.Code.Equals(code) && !sn.IsDeleted);

            if (otherSnippet != null)
            {
                throw new AlreadyExistsException($"Another snippet with the code '{code}' already exists!");
            }

            // Check if the snippet's new name already exists
            otherSnippet = await domainContext.Snippets
                .FirstOrDefaultAsync(sn => sn.SnippetId != snippetId && sn.Name.Equals(name) && !sn.IsDeleted);

            if (otherSnippet != null)
            {
                throw new AlreadyExistsException($"Another snippet with the name '{name}' already exists!");
            }

            // Update the snippet
            snippet.Code = code;
            snippet.Name = name;
            snippet.Description = description;
            snippet.Body = body;
            snippet.SnippetCategoryId = snippetCategoryId;

            if (!string.IsNullOrEmpty(globalId))
            {
                snippet.GlobalId = globalId;
            }

            // Write changes to the database
            await domainContext.SaveChangesAsync();

            return snippet;
        }

        /// <summary>
        /// Deletes the matching <see cref="Snippet"/> instance.
        /// </summary>
        /// <param name="snippetId">The ID that identifies the <see cref="Snippet"/> that should be deleted.</param>
        /// <exception cref="NotExistsException">Gets thrown if no matching <see cref="Snippet"/> instance was found for the given ID.</exception>
        public async Task DeleteSnippetAsync(int snippetId)
        {
            try
            {
                // Check if the snippet exists
                var snippet = await domainContext.Snippets
                    .FirstOrDefaultAsync(sn => sn.SnippetId.Equals(snippetId) && !sn.IsDeleted);

                if (snippet == null)
                {
                    throw new NotExistsException($"The snippet with the ID {snippetId} either doesn't exists or was deleted!");
                }

                snippet.IsDeleted = true;
                snippet.DeletedAt = DateTime.UtcNow;

                // Write changes to the database
                await domainContext.SaveChangesAsync();
            }
            catch (NotExistsException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new Exception($"An exception occured while deleting the snippet '{snippetId}'!", e);
            }
        }

        /// <summary>
        /// Returns all stored snippet categories.
        /// </summary>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation, containing a <see cref="List{SnippetCategory}"/> instance containing all loaded <see cref="SnippetCategory"/> instances.</returns>
        public async Task<List<SnippetCategory>> GetAllSnippetCategoriesAsync()
        {
            try
            {
                return await domainContext.SnippetCategories
                    .ToListAsync();
            }
            catch (Exception e)
            {
                throw new Exception("An exception occured while listing all snippet categories!", e);
            }
        }
    }
}
