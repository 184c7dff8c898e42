/*
 * Declares asynchronous operations on snippets and a listing of their categories. Single-snippet
 * lookups go by code, name or id and take throwOnError, which defaults to true, while lookup by
 * globalId returns a list. Creation has an overload with a leading globalId, the update takes it
 * as an optional last argument, and each snippet names its category by id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Snippets
{
    /// <summary>
    /// Snippets (reusable script bodies) and their categories.
    /// </summary>
    public interface ISnippetManager
    {
        Task<List<Snippet>> GetAllSnippetsAsync();

        Task<List<Snippet>> GetSnippetsByGlobalIdAsync(string globalId);

        Task<Snippet> GetSnippetByCodeAsync(string code, bool throwOnError = true);

        Task<Snippet> GetSnippetByNameAsync(string name, bool throwOnError = true);

        Task<Snippet> GetSnippetByIdAsync(int id, bool throwOnError = true);

        Task<Snippet> CreateSnippetAsync(string code, string name, string description, string body, int snippetCategoryId);

        Task<Snippet> CreateSnippetAsync(string globalId, string code, string name, string description, string body, int snippetCategoryId);

        Task<Snippet> UpdateSnippetAsync(int snippetId, string code, string name, string description, string body, int snippetCategoryId, string globalId = null);

        Task DeleteSnippetAsync(int snippetId);

        Task<List<SnippetCategory>> GetAllSnippetCategoriesAsync();
    }
}
