/*
 * Exercises the parameter list manager on a fresh StartHost per test: lists are created, typed
 * fields added, and items added, updated and deleted, then read back through sorting, filtering
 * and paging. Each test resolves IParameterListManager from its own host and passes the returned
 * list, field and item ids into later calls, so a list must exist before its fields and items are
 * touched. Together the tests require that codes and field names stay unique regardless of case,
 * and that item changes only take effect through the list that owns the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.ParameterLists;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class ParameterListTests
    {
        [Fact]
        public async Task AParameterListHoldsTypedItemsThatAreUpdatedDeletedFilteredAndSorted()
        {
            using var host = new StartHost();
            var manager = host.Resolve<IParameterListManager>();
            var list = await manager.CreateParameterListAsync("regions", "Regions");
            await manager.AddParameterListFieldAsync(list.ParameterListId, "name", "", typeof(string), "");
            await manager.AddParameterListFieldAsync(list.ParameterListId, "budget", "", typeof(decimal), "");
            await manager.AddParameterListFieldAsync(list.ParameterListId, "since", "", typeof(DateTime), "");
            var north = await manager.AddParameterListItemAsync(list.ParameterListId, 1, "north", 10.5m, new DateTime(2024, 1, 1), true);
            var south = await manager.AddParameterListItemAsync(list.ParameterListId, 2, "south", 2m, new DateTime(2024, 2, 1), true);
            var east = await manager.AddParameterListItemAsync(list.ParameterListId, 3, "east", 30m, new DateTime(2024, 3, 1), true);
            // The open field is added after three items already exist; the null check on north's
            // open below shows that earlier items get no value for a field added later.
            await manager.AddParameterListFieldAsync(list.ParameterListId, "open", "", typeof(bool), "");
            await manager.UpdateParameterListItemAsync(list.ParameterListId, south.ParameterListItemId, 2, false, "south", 25m, new DateTime(2024, 2, 1), false);
            // east is deleted and west added next, so the list ends with north, south and west.
            await manager.DeleteParameterListItemAsync(list.ParameterListId, east.ParameterListItemId);
            await manager.AddParameterListItemAsync(list.ParameterListId, 4, "west", 1m, new DateTime(2024, 4, 1), true);

            // desc(budget) orders the remaining items as south 25 (after its update), north 10.5,
            // west 1.
            var sorted = await manager.GetItemsOfParameterListAsync(list.ParameterListId, null, "desc(budget)");
            Assert.Equal(new[] { "south", "north", "west" }, sorted.Items.Select(i => (string)i["name"]));
            // Converting to double lets the assertion hold whatever numeric type the item returns
            // for the decimal field.
            Assert.Equal(25.0, Convert.ToDouble(sorted.Items[0]["budget"]));
            Assert.Equal(new DateTime(2024, 2, 1), sorted.Items[0]["since"]);
            Assert.Null((await manager.GetParameterListItemByIdAsync(list.ParameterListId, north.ParameterListItemId))["open"]);
            // Both north and south contain "th", so the uppercase "TH" matching at all means
            // Contains ignores case; south is then dropped by the IsActive filter after its
            // update, leaving north, and the trailing 0 and 1 page that result.
            var filtered = await manager.GetItemsOfParameterListAsync(list.ParameterListId, new List<ParameterListFilter>
            {
                new ParameterListFilter { FieldName = "name", Values = new List<object> { "TH" }, Operator = Operator.Contains },
                new ParameterListFilter { FieldName = "IsActive", Values = new List<object> { true } }
            }, "name", 0, 1);
            Assert.Equal(new[] { "north" }, filtered.Items.Select(i => (string)i["name"]));
            // Total still counts all three items of the list, while FilteredTotal counts only
            // those passing both filters.
            Assert.Equal(3, filtered.Total);
            Assert.Equal(1, filtered.FilteredTotal);
        }

        [Fact]
        public async Task ParameterListsAndTheirFieldsKeepCodesAndNamesUnique()
        {
            using var host = new StartHost();
            var manager = host.Resolve<IParameterListManager>();
            var list = await manager.CreateParameterListAsync("regions", "Regions");
            // This overload takes a global id first; the list is looked up by that global id after
            // it is deleted.
            var other = await manager.CreateParameterListAsync("global-2", "cities", "Cities");
            var name = await manager.AddParameterListFieldAsync(list.ParameterListId, "name", "", typeof(string), "");
            var code = await manager.AddParameterListFieldAsync(list.ParameterListId, "code", "", typeof(string), "");
            await manager.AddParameterListItemAsync(list.ParameterListId, 1, "north", "N");

            // Each call below reuses an existing list code or field name, the latter as "NAME" and
            // "Name", so the uniqueness checks ignore case.
            await Assert.ThrowsAsync<AlreadyExistsException>(() => manager.CreateParameterListAsync("regions", "Again"));
            await Assert.ThrowsAsync<AlreadyExistsException>(() => manager.UpdateParameterListAsync(other.ParameterListId, "regions", "Cities", ""));
            await Assert.ThrowsAsync<AlreadyExistsException>(() => manager.AddParameterListFieldAsync(list.ParameterListId, "NAME", "", typeof(string), ""));
            await Assert.ThrowsAsync<AlreadyExistsException>(() => manager.UpdateParameterListFieldAsync(list.ParameterListId, code.ParameterListFieldId, "Name", "", typeof(string), ""));
            // Filtering on a field the list does not have is refused with NotExistsException
            // instead of returning no items.
            await Assert.ThrowsAsync<NotExistsException>(() => manager.GetParameterListItemsFilteredAsync(list.ParameterListId, new List<ParameterListFilter> { new ParameterListFilter { FieldName = "size", Values = new List<object> { 1 } } }));

            // Deleting the name field keeps the item and its value in the remaining code field.
            await manager.DeleteParameterListFieldsAsync(list.ParameterListId, new List<int> { name.ParameterListFieldId });
            Assert.Equal("N", (await manager.GetAllParameterListItemsAsync(list.ParameterListId)).Single()["code"]);
            await manager.DeleteParameterListAsync(other.ParameterListId);
            // After deletion the lookup by global id returns null rather than throwing.
            Assert.Null(await manager.GetParameterListByGlobalIdAsync("global-2", false));
            Assert.Equal("regions", (await manager.GetAllParameterListsAsync()).Single().Code);
        }

        [Fact]
        public async Task ItemsAreUpdatedAndDeletedOnlyThroughTheirOwnParameterList()
        {
            using var host = new StartHost();
            var manager = host.Resolve<IParameterListManager>();
            var regions = await manager.CreateParameterListAsync("regions", "Regions");
            var cities = await manager.CreateParameterListAsync("cities", "Cities");
            await manager.AddParameterListFieldAsync(regions.ParameterListId, "name", "", typeof(string), "");
            var north = await manager.AddParameterListItemAsync(regions.ParameterListId, 1, "north");

            // north belongs to regions, so updating or deleting it through cities fails.
            await Assert.ThrowsAsync<NotExistsException>(() => manager.UpdateParameterListItemAsync(cities.ParameterListId, north.ParameterListItemId, 1, true, "south"));
            await Assert.ThrowsAsync<NotExistsException>(() => manager.DeleteParameterListItemAsync(cities.ParameterListId, north.ParameterListItemId));
            // The batch delete through the wrong list does not throw, yet the check below shows
            // that north is still there.
            await manager.DeleteParameterListItemsAsync(cities.ParameterListId, new List<long> { north.ParameterListItemId });

            Assert.Equal("north", (await manager.GetAllParameterListItemsAsync(regions.ParameterListId)).Single()["name"]);
        }
    }
}
