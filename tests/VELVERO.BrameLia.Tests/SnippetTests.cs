/*
 * Exercises the snippet manager on a fresh host, each test with its own database file, through
 * create, update, read and delete and the uniqueness rules for code and name. The first test
 * relies on the start seeding exactly one snippet category, named "General"; the other tests pass
 * category id 1 directly. The tests expect NotExistsException for an unknown category and for a
 * code lookup that finds nothing, and AlreadyExistsException when a code or name is already taken.
 */
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Snippets;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class SnippetTests
    {
        [Fact]
        public async Task SnippetsAreCreatedUpdatedReadAndDeletedInTheirCategory()
        {
            using var host = new StartHost();
            var snippetManager = host.Resolve<ISnippetManager>();
            // Single() fails unless the new database holds exactly one category, the one seeded at
            // start.
            var category = (await snippetManager.GetAllSnippetCategoriesAsync()).Single();
            // The six-argument overload takes a global id first. The update below replaces the
            // padded code, so nothing here checks whether the spaces are kept.
            var snippet = await snippetManager.CreateSnippetAsync("global-1", " count ", "Count", "", "SELECT COUNT(*) FROM [FILE]", category.SnippetCategoryId);
            await snippetManager.UpdateSnippetAsync(snippet.SnippetId, "count-above", "Count above", "rows above a minimum", "SELECT COUNT(*) FROM [FILE] WHERE amount > {{minimum}}", category.SnippetCategoryId);

            var read = await snippetManager.GetSnippetByCodeAsync("count-above");
            Assert.Equal("Count above", read.Name);
            // The update takes no global id, yet the one given at creation is still there
            // afterwards.
            Assert.Equal("global-1", read.GlobalId);
            Assert.Equal("General", (await snippetManager.GetSnippetByIdAsync(snippet.SnippetId)).SnippetCategory.Name);
            Assert.Single(await snippetManager.GetSnippetsByGlobalIdAsync("global-1"));

            await snippetManager.DeleteSnippetAsync(snippet.SnippetId);
            Assert.Empty(await snippetManager.GetAllSnippetsAsync());
            // A lookup by name with false yields null for a missing snippet, while a lookup by
            // code throws NotExistsException.
            Assert.Null(await snippetManager.GetSnippetByNameAsync("Count above", false));
        }

        [Fact]
        public async Task ASnippetNeedsAnExistingCategoryAndAFreeCodeAndName()
        {
            using var host = new StartHost();
            var snippetManager = host.Resolve<ISnippetManager>();
            // The five-argument overload has no global id and uses the seeded category 1.
            var first = await snippetManager.CreateSnippetAsync("first", "First", "", "1", 1);
            var second = await snippetManager.CreateSnippetAsync("second", "Second", "", "2", 1);

            // Category 99 does not exist, so creation is refused before any name or code check can
            // matter.
            await Assert.ThrowsAsync<NotExistsException>(() => snippetManager.CreateSnippetAsync("third", "Third", "", "3", 99));
            // The code is taken here and the name is free; the next line is the reverse case, and
            // each one alone is enough to refuse.
            await Assert.ThrowsAsync<AlreadyExistsException>(() => snippetManager.CreateSnippetAsync("first", "Third", "", "3", 1));
            await Assert.ThrowsAsync<AlreadyExistsException>(() => snippetManager.CreateSnippetAsync("third", "First", "", "3", 1));
            // Changing a snippet's code to one held by another snippet is refused, just as
            // creation is.
            await Assert.ThrowsAsync<AlreadyExistsException>(() => snippetManager.UpdateSnippetAsync(second.SnippetId, "first", "Second", "", "2", 1));
            await snippetManager.DeleteSnippetAsync(first.SnippetId);
            // Deleting a snippet frees its code and name for a new snippet.
            Assert.Equal("first", (await snippetManager.CreateSnippetAsync("first", "First", "", "1 again", 1)).Code);
            await Assert.ThrowsAsync<NotExistsException>(() => snippetManager.GetSnippetByCodeAsync("nothing"));
        }

        [Fact]
        public async Task ASnippetCannotBeRenamedToTheNameOfAnotherSnippet()
        {
            using var host = new StartHost();
            var snippetManager = host.Resolve<ISnippetManager>();
            await snippetManager.CreateSnippetAsync("first", "First", "", "1", 1);
            var second = await snippetManager.CreateSnippetAsync("second", "Second", "", "2", 1);

            // The snippet keeps its own code, which does not count as a clash, and the refusal
            // comes only from the name held by the other snippet.
            await Assert.ThrowsAsync<AlreadyExistsException>(() => snippetManager.UpdateSnippetAsync(second.SnippetId, "second", "First", "", "2", 1));
        }
    }
}
