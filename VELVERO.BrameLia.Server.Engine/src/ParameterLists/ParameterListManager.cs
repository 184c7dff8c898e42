/*
 * Manages parameter lists: named tables whose columns are field rows and whose rows are items,
 * each item keeping its cell values as a JSON array whose positions follow the list's fields.
 * Database work happens inside a child Autofac scope opened per call, which resolves a fresh
 * DomainContext and is disposed when the call ends, so no context is shared between calls.
 * Deletion of lists and items is soft, through IsDeleted and DeletedAt, and the query methods
 * filter those rows out. Field changes rewrite the stored JSON of the list's items through
 * ItemJsonToValues and ItemValuesToJson so that array positions stay aligned with the fields.
 * Filtering, sorting and paging of items run in memory after all of a list's items are loaded.
 */
using Autofac;
using VELVERO.BrameLia.Common;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Results;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

namespace VELVERO.BrameLia.Server.Engine.ParameterLists
{
	/// <summary>
	/// Holds only the injected scope and logger; all per-call state lives in locals and in the
	/// per-call context.
	/// </summary>
	public class ParameterListManager : IParameterListManager
	{
		/// <summary>
		/// Parent scope from which each call begins its own child scope, so every call works with a
		/// DomainContext of its own instead of one shared across calls.
		/// </summary>
		private readonly ILifetimeScope lifetimeScope;
		private readonly ILogger logger;

		public ParameterListManager(ILifetimeScope lifetimeScope, ILogger logger)
		{
			this.lifetimeScope = lifetimeScope;
			this.logger = logger;
		}

		#region QueryData

		#region ParameterLists

		/// <summary>
		/// Gets all existing parameterlists.
		/// </summary>
		/// <returns></returns>
		public async Task<List<ParameterList>> GetAllParameterListsAsync()
		{
			logger.Debug("Getting all parameterlists.");

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				// Fields are loaded eagerly so callers can read each list's column layout; item
				// data is not loaded here.
				var parameterLists = await domainContext.ParameterLists
					.Include(pl => pl.Fields)
					.Where(pl => !pl.IsDeleted)
					.AsNoTracking()
					.ToListAsync();

				logger.Debug("{0} parameterlists returned.", parameterLists.Count);
				return parameterLists;
			}
		}

		/// <summary>
		/// Gets a specific parameterlist identified by its ID.
		/// </summary>
		/// <param name="parameterListId"></param>
		/// <param name="throwOnError"></param>
		/// <returns></returns>
		public async Task<ParameterList> GetParameterListByIdAsync(int parameterListId, bool throwOnError = true)
		{
			logger.Debug("Getting parameterlist by id {0}.", parameterListId);

			// The child scope ends with the using block, so the returned list belongs to a context
			// that is gone; changes made to the returned object are not written back by any method
			// here, since the update methods reload by id.
			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				var parameterList = await domainContext.ParameterLists
					.Include(pl => pl.Fields)
					.Where(pl => pl.ParameterListId.Equals(parameterListId) && !pl.IsDeleted)
					.AsNoTracking()
					.FirstOrDefaultAsync();

				// A missing id and a soft-deleted list look the same here. With throwOnError false
				// the caller gets null instead of a NotExistsException.
				if (parameterList == null)
				{
					if (throwOnError)
					{
						logger.Error("Cannot get parameterlist with id {0} because it doesn't exist.", parameterListId);
						throw new NotExistsException($"The parameterlist with the ID {parameterListId} either doesn't exists or was deleted!");
					}

					return null;
				}

				logger.Information("Returning parameterlist by id {0}.", parameterListId);
				return parameterList;
			}
		}

		/// <summary>
		/// Gets a specific parameterlist identified by its globalId.
		/// </summary>
		/// <param name="globalId"></param>
		/// <param name="throwOnError"></param>
		/// <returns></returns>
		public async Task<ParameterList> GetParameterListByGlobalIdAsync(string globalId, bool throwOnError = true)
		{
			// A null globalId fails at Trim before any query runs; surrounding whitespace is
			// dropped, so " abc " is looked up as "abc".
			globalId = globalId.Trim();
			logger.Debug("Getting parameterlist by globalId '{0}'.", globalId);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				var parameterList = await domainContext.ParameterLists
					.Include(pl => pl.Fields)
					.Where(pl => pl.GlobalId.Equals(globalId) && !pl.IsDeleted)
					.AsNoTracking()
					.FirstOrDefaultAsync();

				if (parameterList == null)
				{
					if (throwOnError)
					{
						logger.Error("Cannot get parameterlist by globalId '{0}' because it doesn't exist.", globalId);
						throw new NotExistsException($"The parameterlist with the globalId '{globalId}' either doesn't exists or was deleted!");
					}

					return null;
				}

				logger.Information("Returning parameterlist by globalId '{0}'.", globalId);
				return parameterList;
			}
		}

		/// <summary>
		/// Gets a specific parameterlist identified by its code.
		/// </summary>
		/// <param name="code"></param>
		/// <param name="throwOnError"></param>
		/// <returns></returns>
		public async Task<ParameterList> GetParameterListByCodeAsync(string code, bool throwOnError = true)
		{
			// Same lookup pattern as the globalId variant, keyed on the trimmed code. Codes are
			// checked for uniqueness among non-deleted lists when created or updated here, and
			// FirstOrDefault takes the first row in any case.
			code = code.Trim();
			logger.Debug("Getting parameterlist by code '{0}'.", code);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				var parameterList = await domainContext.ParameterLists
					.Include(pl => pl.Fields)
					.Where(pl => pl.Code.Equals(code) && !pl.IsDeleted)
					.AsNoTracking()
					.FirstOrDefaultAsync();

				if (parameterList == null)
				{
					if (throwOnError)
					{
						logger.Error("Cannot get parameterlist with code '{0}' because it doesn't exist.", code);
						throw new NotExistsException($"The parameterlist with the code '{code}' either doesn't exists or was deleted!");
					}

					return null;
				}

				logger.Information("Returning parameterlist by code '{0}'.", code);
				return parameterList;
			}
		}

		/// <summary>
		/// Gets a specific parameterlist identified by its name.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="throwOnError"></param>
		/// <returns></returns>
		public async Task<ParameterList> GetParameterListByNameAsync(string name, bool throwOnError = true)
		{
			// No method here checks names for uniqueness; when several non-deleted lists share the
			// trimmed name, FirstOrDefault returns one of them without a defined order.
			name = name.Trim();
			logger.Debug("Getting parameterlist by name '{0}'.", name);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				var parameterList = await domainContext.ParameterLists
					.Include(pl => pl.Fields)
					.Where(pl => pl.Name.Equals(name) && !pl.IsDeleted)
					.AsNoTracking()
					.FirstOrDefaultAsync();

				if (parameterList == null)
				{
					if (throwOnError)
					{
						logger.Error("Cannot get parameterlist with name '{0}' because it doesn't exist.", name);
						throw new NotExistsException($"The parameterlist with the name '{name}' either doesn't exists or was deleted!");
					}

					return null;
				}

				logger.Information("Returning parameterlist by name '{0}'.", name);
				return parameterList;
			}
		}

		#endregion ParameterLists

		#region Items

		/// <summary>
		/// Gets all items of a parameterlist paged and filtered.
		/// </summary>
		/// <param name="parameterListId">The id of the parameterlist to the filtered items from.</param>
		/// <param name="filters">The filters to use for getting the paged items.</param>
		/// <param name="sortBy">Sort order to use.</param>
		/// <param name="skip">The count of items to skip.</param>
		/// <param name="take">The count of items to return for a page.</param>
		/// <returns></returns>
		public async Task<PagedItemsResult<ParameterListItem>> GetItemsOfParameterListAsync(int parameterListId
			, List<ParameterListFilter> filters, string sortBy, long skip = 0, long take = 10)
		{
			// Runs in memory end to end: the list is checked, all its non-deleted items are
			// loaded, filters are applied, the sort is built as a deferred LINQ chain and only
			// then is the page cut out. Cost therefore grows with the list's full item count
			// regardless of skip and take.
			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				// überprüfen, ob die Parameterliste existiert
				var parameterList = await domainContext.ParameterLists.Include(pl => pl.Fields)
					.FirstOrDefaultAsync(pl => pl.ParameterListId.Equals(parameterListId) && !pl.IsDeleted);

				// The loaded list is kept because its Fields are needed below, both by
				// itemMatchesFilters and for finding sort column positions.
				if (parameterList == null)
				{
					logger.Error("Cannot get items of parameterlist {0} because the parameterlist doesn't exist.", parameterListId);
					throw new NotExistsException($"The parameterlist with the ID {parameterListId} either doesn't exist or was deleted!");
				}

				var itemsCollection = await domainContext.ParameterListItems
					.Where(i => i.ParameterListId.Equals(parameterListId) && !i.IsDeleted)
					.ToListAsync();

				// Count before filtering; together with the filtered count it lets the result
				// report both the list's size and the number of matches, e.g. 120 items of which 7
				// match.
				var totalParameterListItemCount = itemsCollection.Count;

				// filtern
				if (filters != null && filters.Count > 0)
				{
					// All filters must match; an item whose DataJson isn't a JSON array makes
					// JArray.Parse throw and ends the whole call.
					itemsCollection = itemsCollection.Where(item => itemMatchesFilters(item, filters, parameterList)).ToList();
				}

				var totalFilteredParameterListItemCount = itemsCollection.Count;

				// SortBy in einzelne Property-bezeichnungen aufteilen
				var sortProperties = sortBy?.Split(',')
					.Select(str => str.Trim())
					.Where(str => !string.IsNullOrWhiteSpace(str))
					.ToList();

				// haben wir sortable properties?
				IOrderedQueryable<ParameterListItem> parameterListItemCollectionQuery = null;
				// The test is on the raw sortBy string: null, empty or whitespace gives ascending
				// order by item id. Otherwise sortBy is a comma list such as "desc(Price), __Id",
				// where each entry is a field name, optionally wrapped as desc(...) for descending
				// or in any other parentheses for ascending.
				if (string.IsNullOrWhiteSpace(sortBy))
				{
					// nach ParameterListItemId sortieren
					parameterListItemCollectionQuery = itemsCollection.AsQueryable()
						.OrderBy(f => f.ParameterListItemId);
				}
				else
				{
					// den Index der Felder in der Parameterliste nachschauen - aber nur einmal, auch in der nächsten abfrage
					var fieldIndices = new Dictionary<string, int>();

					// Zero on the first entry, which must start the chain with OrderBy or
					// OrderByDescending; later entries extend it with ThenBy or ThenByDescending
					// so earlier keys keep priority. Example: "desc(Price), __Id" sorts by Price
					// descending and breaks ties by id ascending.
					var iterationCount = 0;
					// über die sort listing dimension ids schleife und aufsteigend oder absteigend nach allen sortieren
					foreach (var sp in sortProperties)
					{
						// das sortProperty filtern, falls wir orderby(hc_bezeichnung) übergeben bekommen
						var sortProperty = sp;
						// Keeps only the text between the first '(' and the last ')', so
						// "desc(Price)" and "asc(Price)" both become "Price".
						if (sp.Contains("("))
						{
							sortProperty = sortProperty.Substring(sortProperty.IndexOf('(') + 1);
							sortProperty = sortProperty.Substring(0, sortProperty.LastIndexOf(')'));
						}

						// Direction defaults to ascending; only a "desc(" prefix, in any letter
						// case, switches it. "asc(Price)" and plain "Price" are both ascending.
						var sortDirection = "ASC";
						if (sp.StartsWith("desc(", StringComparison.InvariantCultureIgnoreCase))
						{
							sortDirection = "DESC";
						}

						// wenn nach __Id sortiert wird, brauchen wir keine dimension, index oder value
						if (sortProperty.ToUpper() == "__ID")
						{
							// __Id, in any letter case, sorts by the numeric item id directly
							// without reading the JSON.
							if (sortDirection == "ASC")
							{
								if (iterationCount == 0)
								{
									parameterListItemCollectionQuery = itemsCollection.AsQueryable()
										.OrderBy(tr => tr.ParameterListItemId);
								}
								else
								{
									parameterListItemCollectionQuery =
										parameterListItemCollectionQuery.ThenBy(tr => tr.ParameterListItemId);
								}
							}
							else if (sortDirection == "DESC")
							{
								if (iterationCount == 0)
								{
									parameterListItemCollectionQuery = itemsCollection.AsQueryable()
										.OrderByDescending(tr => tr.ParameterListItemId);
								}
								else
								{
									parameterListItemCollectionQuery =
										parameterListItemCollectionQuery.ThenByDescending(tr => tr.ParameterListItemId);
								}
							}
						}
						else
						{
							// Column positions are cached per upper-cased name for this call, so
							// repeated entries for the same field search Fields once. The position
							// is the index in Fields in loaded order, and stays -1 when no field
							// has that name, ignoring case.
							var fieldIndex = -1;
							if (fieldIndices.ContainsKey(sortProperty.ToUpper()))
							{
								fieldIndex = fieldIndices[sortProperty.ToUpper()];
							}
							else
							{
								fieldIndex = parameterList.Fields.ToList()
									.FindIndex(f => f.Name.Equals(sortProperty, StringComparison.InvariantCultureIgnoreCase));
								if (fieldIndex > -1)
								{
									fieldIndices.Add(sortProperty.ToUpper(), fieldIndex);
								}
							}

							// Computes the sort key per item: the name ParameterListItemId, in any
							// case, yields the id; any other name parses the item's DataJson and
							// takes the value at the field's position, e.g. values ["Bolt", 4.5]
							// with index 1 give 4.5. The JSON is parsed again each time a key is
							// taken.
							Func<ParameterListItem, int, string, object> funcGetItemPropValue = (item, index, fieldName) =>
							{
								if (fieldName.ToUpper() == "PARAMETERLISTITEMID")
								{
									return item.ParameterListItemId;
								}
								else
								{
									var jArray = JArray.Parse(item.DataJson);
									var values = ItemJsonToValues(parameterList, jArray);
									return values[index];
								}
							};

							// fieldIndex and sortProperty are declared inside the loop body, so
							// each lambda keeps its own values even though the ordering only runs
							// at the ToList below.
							if (sortDirection == "ASC")
							{
								if (iterationCount == 0)
								{
									parameterListItemCollectionQuery = itemsCollection.AsQueryable()
										.OrderBy(tr => funcGetItemPropValue(tr, fieldIndex, sortProperty));
								}
								else
								{
									parameterListItemCollectionQuery =
										parameterListItemCollectionQuery
											.ThenBy(tr => funcGetItemPropValue(tr, fieldIndex, sortProperty));
								}
							}
							else if (sortDirection == "DESC")
							{
								if (iterationCount == 0)
								{
									parameterListItemCollectionQuery = itemsCollection.AsQueryable()
										.OrderByDescending(tr => funcGetItemPropValue(tr, fieldIndex, sortProperty));
								}
								else
								{
									parameterListItemCollectionQuery =
										parameterListItemCollectionQuery
											.ThenByDescending(tr => funcGetItemPropValue(tr, fieldIndex, sortProperty));
								}
							}
						}

						iterationCount++;
					}

				}
				// The deferred OrderBy/ThenBy chain executes here over the already filtered items;
				// the page is cut only afterwards so that it comes from the full sorted sequence.
				itemsCollection = parameterListItemCollectionQuery.ToList();
				// skip and take are long in the signature but cast to int here; e.g. skip 20 and
				// take 10 return matches 21 to 30 of the sorted sequence, fewer or none past the
				// end.
				itemsCollection = itemsCollection.Skip((int)skip).Take((int)take).ToList();

				logger.Information("{0} filtered items of parameterlist {1} returned.", itemsCollection.Count, parameterListId);
				// The result carries the page, the requested skip and take, the count of all
				// non-deleted items and the count after filtering.
				return new PagedItemsResult<ParameterListItem>(itemsCollection, skip, take,
					totalParameterListItemCount, totalFilteredParameterListItemCount);
			}
		}

		/// <summary>
		/// Gets all items of a parameterlist.
		/// </summary>
		/// <param name="parameterListId"></param>
		/// <returns></returns>
		public async Task<List<ParameterListItem>> GetAllParameterListItemsAsync(int parameterListId)
		{
			logger.Debug("Getting all items of parameterlist {0}.", parameterListId);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				// Only checks that the list exists and isn't deleted; the loaded list itself is
				// discarded.
				if ((await domainContext.ParameterLists.Include(pl => pl.Fields)
					.FirstOrDefaultAsync(pl => pl.ParameterListId.Equals(parameterListId) && !pl.IsDeleted)) == null)
				{
					logger.Error("Cannot get items of parameterlist {0} because the parameterlist doesn't exist.", parameterListId);
					throw new NotExistsException($"The parameterlist with the ID {parameterListId} either doesn't exist or was deleted!");
				}

				// Item rows are returned with their JSON unparsed, in the order the database
				// returns them, since no ordering is applied.
				var items = await domainContext.ParameterListItems
					.Where(i => i.ParameterListId.Equals(parameterListId) && !i.IsDeleted).ToListAsync();

				logger.Information("{0} items of parameterlist {1} returned.", items.Count, parameterListId);
				return items;
			}
		}

		/// <summary>
		/// Gets all items of a parameterlist that match the filters.
		/// </summary>
		/// <param name="parameterListId"></param>
		/// <param name="filters"></param>
		/// <returns></returns>
		public async Task<List<ParameterListItem>> GetParameterListItemsFilteredAsync(int parameterListId, List<ParameterListFilter> filters)
		{
			logger.Debug("Getting filtered items of parameterlist {0}.", parameterListId);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				// Same as GetAllParameterListItemsAsync except the list is kept, because
				// itemMatchesFilters needs its Fields; a null or empty filter list returns all
				// non-deleted items.
				var parameterList = await domainContext.ParameterLists.Include(pl => pl.Fields)
					.FirstOrDefaultAsync(pl => pl.ParameterListId.Equals(parameterListId) && !pl.IsDeleted);

				if (parameterList == null)
				{
					logger.Error("Cannot get items of parameterlist {0} because the parameterlist doesn't exist.", parameterListId);
					throw new NotExistsException($"The parameterlist with the ID {parameterListId} either doesn't exist or was deleted!");
				}

				var items = await domainContext.ParameterListItems
					.Where(i => i.ParameterListId.Equals(parameterListId) && !i.IsDeleted).ToListAsync();

				if (filters != null && filters.Count > 0)
				{
					items = items.Where(item => itemMatchesFilters(item, filters, parameterList)).ToList();
				}

				logger.Information("{0} filtered items of parameterlist {1} returned.", items.Count, parameterListId);
				return items;
			}
		}

		/// <summary>
		/// Tests one item against every filter; all must match, and the first one that fails
		/// returns false, so an empty filter list returns true. The names ParameterListItemId and
		/// __Id test the item id, IsActive tests the active flag, and any other name is looked up
		/// among the list's fields.
		/// </summary>
		private bool itemMatchesFilters(ParameterListItem item, List<ParameterListFilter> filters, ParameterList parameterList)
		{
			var jArray = JArray.Parse(item.DataJson);
			var values = ItemJsonToValues(parameterList, jArray);

			foreach (var filter in filters)
			{
				var filterMatches = false;
				if (filter.FieldName.Equals("ParameterListItemId", StringComparison.InvariantCultureIgnoreCase)
					|| filter.FieldName.Equals("__Id", StringComparison.InvariantCultureIgnoreCase))
				{
					// With Operator.Equals the id must equal one of the filter values; any other
					// operator matches when the id's text contains one value's text, ignoring
					// case, e.g. id 1234 matches value 23.
					if (filter.Operator == Operator.Equals)
					{
						filterMatches = filter.Values.Contains(item.ParameterListItemId);
					}
					else
					{
						filterMatches = filter.Values.Any(v => item.ParameterListItemId.ToString().ToLowerInvariant()
							.Contains(v.ToString().ToLowerInvariant()));
					}
				}
				else if (filter.FieldName.Equals("IsActive", StringComparison.InvariantCultureIgnoreCase))
				{
					// The operator is not read here: the active flag must equal one of the filter
					// values.
					filterMatches = filter.Values.Contains(item.IsActive);
				}
				else
				{
					// The field's position is its index among Fields sorted by Sort, found by
					// case-insensitive name. A name that matches no field throws
					// NotExistsException, which ends the whole query, not just this item.
					var fieldIndex = 0;
					ParameterListField field = null;
					foreach (var f in parameterList.Fields.OrderBy(f => f.Sort))
					{
						if (f.Name.Equals(filter.FieldName, StringComparison.InvariantCultureIgnoreCase))
						{
							field = f;
							break;
						}

						fieldIndex++;
					}

					if (field == null)
					{
						throw new NotExistsException($"A field with the name '{filter.FieldName}' doesn't exist in the parameterlist {parameterList.ParameterListId}!");
					}

					// An item with fewer stored values than that position is treated as holding
					// null for the field.
					object value = null;
					if (fieldIndex < values.Count)
					{
						value = values[fieldIndex];
					}

					// Equals compares the raw stored value with each filter value, so a null value
					// can only match a null filter value. Other operators test case-insensitive
					// containment on the text forms, e.g. stored "Steel Bolt" matches "bolt", and
					// a null value never matches.
					if (filter.Operator == Operator.Equals)
					{
						filterMatches = filter.Values.Contains(value);
					}
					else if (value != null)
					{
						filterMatches = filter.Values.Any(v => value.ToString().ToLowerInvariant()
							.Contains(v.ToString().ToLowerInvariant()));
					}
				}

				if (!filterMatches)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Gets a specific item.
		/// </summary>
		/// <param name="parameterListId"></param>
		/// <param name="parameterListItemId"></param>
		/// <returns></returns>
		public async Task<ParameterListItem> GetParameterListItemByIdAsync(int parameterListId, long parameterListItemId)
		{
			logger.Debug("Getting item {0} of parameterlist {1}.", parameterListItemId, parameterListId);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				if ((await domainContext.ParameterLists.Include(pl => pl.Fields)
					.FirstOrDefaultAsync(pl => pl.ParameterListId.Equals(parameterListId) && !pl.IsDeleted)) == null)
				{
					logger.Error("Cannot get item of parameterlist {0} because the parameterlist doesn't exist.", parameterListId);
					throw new NotExistsException($"The parameterlist with the ID {parameterListId} either doesn't exist or was deleted!");
				}

				// The item must belong to the given list as well as exist undeleted, so an id from
				// another list is reported as not found.
				var item = await domainContext.ParameterListItems.FirstOrDefaultAsync(i =>
					i.ParameterListItemId.Equals(parameterListItemId) && i.ParameterListId.Equals(parameterListId)
					&& !i.IsDeleted);

				if (item == null)
				{
					logger.Error("Cannot get item {0} of parameterlist {1} because the item doesn't exist.", parameterListItemId, parameterListId);
					throw new NotExistsException($"The item with the ID {parameterListItemId} either doesn't exist or was deleted!");
				}

				logger.Information("Item {0} of parameterlist {1} returned.", item.ParameterListItemId, parameterListId);
				return item;
			}
		}

		#endregion Items

		#endregion QueryData

		#region ModifyData

		#region ParameterLists

		/// <summary>
		/// Creates a new parameterlist. The code and the name must be unique.
		/// </summary>
		/// <param name="code"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public Task<ParameterList> CreateParameterListAsync(string code, string name)
		{
			// Delegates with no globalId, so the globalId uniqueness check is skipped and the list
			// is stored with a null GlobalId.
			return CreateParameterListAsync(null, code, name);
		}

		/// <summary>
		/// Creates a new parameterlist. The code and the name must be unique.
		/// </summary>
		/// <param name="globalId"></param>
		/// <param name="code"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public async Task<ParameterList> CreateParameterListAsync(string globalId, string code, string name)
		{
			logger.Debug("Creating parameterlist '{0}'.", code);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				// code must not be null; it is trimmed before both the uniqueness check and
				// storage, while globalId and name are stored as given.
				code = code.Trim();
				// Only non-deleted lists count, so a code held by a deleted list can be taken
				// again.
				if (await domainContext.ParameterLists.AsNoTracking().FirstOrDefaultAsync(pl => pl.Code.Equals(code) && !pl.IsDeleted) != null)
				{
					logger.Error("Cannot create a parameterlist because another parameterlist with the code '{0}' already exists!", code);
					throw new AlreadyExistsException($"A parameterlist with the code '{code}' already exists!");
				}

				// A null or whitespace globalId skips this check; otherwise it must not equal the
				// globalId of any non-deleted list.
				if (!string.IsNullOrWhiteSpace(globalId))
				{
					if (await domainContext.ParameterLists.AsNoTracking()
						.FirstOrDefaultAsync(pl => !string.IsNullOrWhiteSpace(pl.GlobalId) && pl.GlobalId.Equals(globalId) && !pl.IsDeleted) != null)
					{
						logger.Error("Cannot create a parameterlist because another parameterlist with the globalId '{0}' already exists!", globalId);
						throw new AlreadyExistsException($"A parameterlist with the globalId '{globalId}' already exists!");
					}
				}

				// Fields and Items start empty, so the list has no columns until
				// AddParameterListFieldAsync is called.
				var parameterList = new ParameterList()
				{
					GlobalId = globalId,
					Code = code,
					Name = name,
					Fields = new List<ParameterListField>(),
					Items = new List<ParameterListItem>(),
					CreatedAt = DateTime.UtcNow
				};

				domainContext.Add(parameterList);
				await domainContext.SaveChangesAsync();

				logger.Information("Parameterlist {0} created.", parameterList.ParameterListId);
				return parameterList;
			}
		}

		/// <summary>
		/// Updates a specific parameterlist. The code must be unique.
		/// </summary>
		/// <param name="parameterListId"></param>
		/// <param name="code"></param>
		/// <param name="name"></param>
		/// <param name="description"></param>
		/// <returns></returns>
		public async Task<ParameterList> UpdateParameterListAsync(int parameterListId, string code, string name, string description)
		{
			logger.Debug("Updating parameterlist {0}.", parameterListId);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				code = code.Trim();
				// The list is loaded tracked, unlike in the query methods, so the property
				// assignments below are written by SaveChangesAsync.
				var updatedParameterList = await domainContext.ParameterLists.FirstOrDefaultAsync(pl => pl.ParameterListId.Equals(parameterListId) && !pl.IsDeleted);
				if (updatedParameterList == null)
				{
					logger.Error("Cannot update parameterlist {0} because it doesn't exist.", parameterListId);
					throw new NotExistsException($"The parameterlist with the ID {parameterListId} either doesn't exists or was deleted!");
				}

				// The uniqueness check excludes this list itself, so saving with an unchanged code
				// passes; name and description are overwritten without any check.
				if ((await domainContext.ParameterLists.AsNoTracking().FirstOrDefaultAsync(pl => !pl.ParameterListId.Equals(parameterListId) && pl.Code.Equals(code) && !pl.IsDeleted)) != null)
				{
					logger.Error("Cannot update parameterlist {0} because another parameterlist with the code '{1}' already exists.", parameterListId, code);
					throw new AlreadyExistsException($"Another parameterlist with the code '{code}' already exists!");
				}

				updatedParameterList.Code = code;
				updatedParameterList.Name = name;
				updatedParameterList.Description = description;

				await domainContext.SaveChangesAsync();

				logger.Debug("Parameterlist {0} updated.", parameterListId);
				return updatedParameterList;
			}
		}

		/// <summary>
		/// Deletes a specific parameterlist. The parameterlist and all its items will be deleted virtually.
		/// </summary>
		/// <param name="parameterListId"></param>
		/// <returns></returns>
		public async Task DeleteParameterListAsync(int parameterListId)
		{
			logger.Debug("Deleting parameterlist {0}.", parameterListId);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				var parameterList = await domainContext.ParameterLists.FirstOrDefaultAsync(pl => pl.ParameterListId.Equals(parameterListId) && !pl.IsDeleted);
				if (parameterList == null)
				{
					logger.Error("Cannot delete parameterlist {0} because it doesn't exist.", parameterListId);
					throw new NotExistsException($"The parameterlist with the ID {parameterListId} either doesn't exist or was deleted!");
				}

				// Only the list row is flagged; its items keep IsDeleted false but become
				// unreachable through this class, because each item method here first requires the
				// list to be undeleted.
				parameterList.DeletedAt = DateTime.UtcNow;
				parameterList.IsDeleted = true;

				await domainContext.SaveChangesAsync();

				logger.Information("Parameterlist {0} deleted.", parameterListId);
			}
		}

		#endregion ParameterLists

		#region Fields

		/// <summary>
		/// Adds a new field to a parameterlist. Field name must be unique. Only existing items will be transformed.
		/// </summary>
		/// <param name="parameterListId"></param>
		/// <param name="name"></param>
		/// <param name="description"></param>
		/// <param name="dataType"></param>
		/// <param name="allowedValues">Enter allowed values for this field but entries must be separated by a semicolon.</param>
		/// <returns></returns>
		public async Task<ParameterListField> AddParameterListFieldAsync(int parameterListId, string name, string description, Type dataType, string allowedValues)
		{
			// name must not be null; it is trimmed and must differ from every existing field name
			// of the list, ignoring case.
			name = name.Trim();
			logger.Debug("Adding field '{0}' to parameterlist {1}.", name, parameterListId);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				var parameterList = await domainContext.ParameterLists.Include(pl => pl.Fields).FirstOrDefaultAsync(pl => pl.ParameterListId.Equals(parameterListId) && !pl.IsDeleted);
				if (parameterList == null)
				{
					logger.Error("Cannot delete parameterlist {0} because it doesn't exist.", parameterListId);
					throw new NotExistsException($"The parameterlist with the ID {parameterListId} either doesn't exist or was deleted!");
				}

				if (parameterList.Fields.Any(f => f.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)))
				{
					logger.Error("A field with the name '{0}' already exists in the parameterlist {1}!", name, parameterListId);
					throw new AlreadyExistsException($"A field with the name '{name}' already exists in the parameterlist {parameterListId}!");
				}

				// The new field's Sort is the current field count, placing it after the others:
				// three existing fields give the new field Sort 3.
				var count = parameterList.Fields.Count;

				// DataType stores the CLR type's short Name, e.g. typeof(decimal) is stored as
				// "Decimal". ResolveDataType accepts String, Decimal, DateTime and Boolean, and
				// ItemValuesToJson resolves every field, so any other type makes item writes
				// throw, including the padding loop below.
				var field = new ParameterListField()
				{
					ParameterListId = parameterList.ParameterListId,
					ParameterList = parameterList,
					Name = name,
					Description = description,
					Sort = count,
					DataType = dataType.Name,
					AllowedValues = string.IsNullOrWhiteSpace(allowedValues) ? "" : allowedValues
				};

				// Added to the in-memory Fields before the items are rewritten, so Fields.Count
				// below already includes it.
				parameterList.Fields.Add(field);
				domainContext.Add(field);

				// jetzt noch die erstehenden items bearbeiten
				var items = await domainContext.ParameterListItems.Where(itm => itm.ParameterListId.Equals(parameterListId)).ToListAsync();

				// Items are loaded without an IsDeleted filter, so soft-deleted items are padded
				// too. An item with fewer values than fields gets nulls appended: stored ["Bolt",
				// 4.5] with a third field added becomes ["Bolt", 4.5, null]; items already long
				// enough are left as they are.
				foreach (var item in items)
				{
					var jArray = JArray.Parse(item.DataJson);
					var values = ItemJsonToValues(parameterList, jArray).ToArray();
					if (values.Length < parameterList.Fields.Count)
					{
						var newValues = new object[parameterList.Fields.Count];
						values.CopyTo(newValues, 0);
						// Re-serializing goes through ItemValuesToJson, so a stored value of an
						// unsupported kind, such as a nested array, is logged and written back as
						// null.
						jArray = ItemValuesToJson(parameterList, newValues);
						item.DataJson = jArray.ToString();
					}
				}

				await domainContext.SaveChangesAsync();

				logger.Information("Field {0} created in parameterlist {1}.", field.ParameterListFieldId, parameterListId);
				return field;
			}
		}

		/// <summary>
		/// Updates the name and the description of an existing parameterlist field.
		/// </summary>
		/// <param name="parameterListId"></param>
		/// <param name="parameterListFieldId"></param>
		/// <param name="name"></param>
		/// <param name="description"></param>
		/// <param name="dataType"></param>
		/// <param name="allowedValues"></param>
		/// <returns></returns>
		public async Task<ParameterListField> UpdateParameterListFieldAsync(int parameterListId, int parameterListFieldId, string name, string description, Type dataType, string allowedValues)
		{
			// Same trimming and case-insensitive uniqueness rule as when adding, except that the
			// field's own name is excluded so it can keep or re-case its name.
			name = name.Trim();

			logger.Debug("Updating field {0} of parameterlist {1}.", parameterListFieldId, parameterListId);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				var parameterList = await domainContext.ParameterLists.Include(pl => pl.Fields).FirstOrDefaultAsync(pl => pl.ParameterListId.Equals(parameterListId) && !pl.IsDeleted);
				if (parameterList == null)
				{
					logger.Error("Cannot delete parameterlist {0} because it doesn't exist.", parameterListId);
					throw new NotExistsException($"The parameterlist with the ID {parameterListId} either doesn't exist or was deleted!");
				}

				var field = parameterList.Fields.FirstOrDefault(f => f.ParameterListFieldId.Equals(parameterListFieldId));
				if (field == null)
				{
					logger.Error("A field with the ID {0} doesn't exist in parameterlist {1}.", parameterListFieldId, parameterListId);
					throw new NotExistsException($"A field with the ID {parameterListFieldId} doesn't exist in the parameterlist {parameterListId}!");
				}

				if (parameterList.Fields.Any(f => !f.ParameterListFieldId.Equals(parameterListFieldId) && f.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)))
				{
					logger.Error("A field with the name '{0}' already exists in the parameterlist {1}!", name, parameterListId);
					throw new AlreadyExistsException($"A field with the name '{name}' already exists in the parameterlist {parameterListId}!");
				}

				field.Name = name;
				field.Description = description;
				// Only the field row changes: stored item values are neither converted to the new
				// DataType nor moved, and Sort stays the same. Unlike when adding, allowedValues
				// is trimmed here.
				field.DataType = dataType.Name;
				field.AllowedValues = string.IsNullOrWhiteSpace(allowedValues) ? "" : allowedValues.Trim();

				await domainContext.SaveChangesAsync();
				logger.Information("Field {0} updated.", parameterListFieldId);
				return field;
			}
		}

		/// <summary>
		/// Deletes parameterlist fields identified by their IDs. The fields will be deleted from all items as well.
		/// </summary>
		/// <param name="parameterListId"></param>
		/// <param name="parameterListFieldIds"></param>
		/// <returns></returns>
		public async Task DeleteParameterListFieldsAsync(int parameterListId, List<int> parameterListFieldIds)
		{
			// parameterListFieldIds must not be null, since string.Join reads it before anything
			// else.
			logger.Debug("Deleting fields {0} of parameterlist {1}.", string.Join(",", parameterListFieldIds), parameterListId);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				var parameterList = await domainContext.ParameterLists.Include(pl => pl.Fields).FirstOrDefaultAsync(pl => pl.ParameterListId.Equals(parameterListId) && !pl.IsDeleted);
				if (parameterList == null)
				{
					logger.Error("Cannot delete parameterlist {0} because it doesn't exist.", parameterListId);
					throw new NotExistsException($"The parameterlist with the ID {parameterListId} either doesn't exist or was deleted!");
				}

				// Ids that aren't among this list's fields are ignored, and an empty match set
				// still rewrites every item below.
				var fieldsToRemove = parameterList.Fields.Where(f => parameterListFieldIds.Contains(f.ParameterListFieldId)).ToList();
				// Positions are taken from Fields before anything is removed; after removal
				// IndexOf would return shifted positions or -1.
				var fieldIndices = fieldsToRemove.Select(field => parameterList.Fields.IndexOf(field)).ToList();

				foreach (var field in fieldsToRemove)
				{
					// Removed from both the navigation collection and the context, so the rows are
					// deleted on save and Fields matches the shortened layout that
					// ItemValuesToJson writes.
					parameterList.Fields.Remove(field);
					domainContext.Remove(field);
				}

				// items bearbeiten
				var items = await domainContext.ParameterListItems.Where(itm => itm.ParameterListId.Equals(parameterListId)).ToListAsync();
				// Every item of the list, soft-deleted ones included, is rewritten.
				foreach (var item in items)
				{
					var jArray = JArray.Parse(item.DataJson);
					var values = ItemJsonToValues(parameterList, jArray);

					// wir müssen die Itemarray-values absteigend löschen, damit die indizes stimmen
					foreach (var idx in fieldIndices.OrderByDescending(idx => idx))
					{
						// Example: fields [A, B, C, D] with B and D removed give positions 1 and
						// 3; removing 3 and then 1 turns [a, b, c, d] into [a, c]. Positions
						// beyond an item's stored values are skipped.
						if (idx < values.Count)
						{
							values.RemoveAt(idx);
						}
					}

					// Written against the reduced field list, which pads short items with null and
					// drops values beyond the remaining field count.
					jArray = ItemValuesToJson(parameterList, values.ToArray());
					item.DataJson = jArray.ToString();
				}

				await domainContext.SaveChangesAsync();

				logger.Information("Fields {0} deleted from parameterlist {1}.", string.Join(",", parameterListFieldIds), parameterListId);
			}
		}

		#endregion Fields

		#region Items

		/// <summary>
		/// Adds a new item to a parameterlist.
		/// Every value must match the data type of the related parameterlist field.
		/// If the value count doesn't match the count of the parameterlist's fields or if at least one value doesn't match a data type it will be set to null.
		/// </summary>
		/// <param name="parameterListId"></param>
		/// <param name="sort"></param>
		/// <param name="values"></param>
		/// <returns></returns>
		public async Task<ParameterListItem> AddParameterListItemAsync(int parameterListId, int sort, params object[] values)
		{
			logger.Debug("Adding item to parameterlist {0}.", parameterListId);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				var parameterList = await domainContext.ParameterLists.Include(pl => pl.Fields).FirstOrDefaultAsync(pl => pl.ParameterListId.Equals(parameterListId) && !pl.IsDeleted);
				if (parameterList == null)
				{
					logger.Error("Cannot add item to parameterlist {0} because the parameterlist doesn't exist.", parameterListId);
					throw new NotExistsException($"The parameterlist with the ID {parameterListId} either doesn't exist or was deleted!");
				}

				// Values are matched to fields by position: missing trailing values become null,
				// extra ones are dropped, and unsupported kinds are logged and stored as null, so
				// a bad value doesn't stop the insert.
				var jArray = ItemValuesToJson(parameterList, values);

				// New items start active; sort is stored as given and not compared with other
				// items.
				var item = new ParameterListItem()
				{
					ParameterListId = parameterList.ParameterListId,
					ParameterList = parameterList,
					IsActive = true,
					Sort = sort,
					DataJson = jArray.ToString(),
					IsDeleted = false
				};

				domainContext.Add(item);
				await domainContext.SaveChangesAsync();

				logger.Information("Item {0} was added to parameterlist {1}.", item.ParameterListItemId, parameterListId);
				return item;
			}
		}

		/// <summary>
		/// Updates an item and replaces all data-values. The provided values must match the data type of the related parameterlist field.
		/// If the value count doesn't match the count of the parameterlist's fields or if at least one value doesn't match a data type it will be set to null.
		/// You can set the sort property as well.
		/// </summary>
		/// <param name="parameterListId"></param>
		/// <param name="parameterListItemId"></param>
		/// <param name="sort"></param>
		/// <param name="isActive"></param>
		/// <param name="values"></param>
		/// <returns></returns>
		public async Task<ParameterListItem> UpdateParameterListItemAsync(int parameterListId, long parameterListItemId, int sort, bool isActive, params object[] values)
		{
			logger.Debug("Updating item {0} of parameterlist {1}.", parameterListItemId, parameterListId);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				var parameterList = await domainContext.ParameterLists.Include(pl => pl.Fields).FirstOrDefaultAsync(pl => pl.ParameterListId.Equals(parameterListId) && !pl.IsDeleted);
				if (parameterList == null)
				{
					logger.Error("Cannot update item of parameterlist {0} because the parameterlist doesn't exist.", parameterListId);
					throw new NotExistsException($"The parameterlist with the ID {parameterListId} either doesn't exist or was deleted!");
				}

				// The item must belong to this list and not be deleted; this failure is thrown
				// without an error log entry.
				var item = await domainContext.ParameterListItems.FirstOrDefaultAsync(i => i.ParameterListItemId.Equals(parameterListItemId) && i.ParameterListId.Equals(parameterListId) && !i.IsDeleted);
				if (item == null)
				{
					throw new NotExistsException($"The item {parameterListItemId} doesn't exist or was deleted!");
				}

				// All values are replaced, not merged: passing fewer values than fields sets the
				// trailing ones to null.
				var jArray = ItemValuesToJson(parameterList, values);

				item.Sort = sort;
				item.DataJson = jArray.ToString();
				item.IsActive = isActive;

				await domainContext.SaveChangesAsync();

				logger.Information("Item {0} was updated in parameterlist {1}.", item.ParameterListItemId, parameterListId);
				return item;
			}
		}

		/// <summary>
		/// Deletes a specific item identified by its parameterlistItemId().
		/// </summary>
		/// <param name="parameterListId"></param>
		/// <param name="parameterListItemId"></param>
		/// <returns></returns>
		public async Task DeleteParameterListItemAsync(int parameterListId, long parameterListItemId)
		{
			logger.Debug("Deleting item {0} from parameterlist {1}.", parameterListItemId, parameterListId);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				if ((await domainContext.ParameterLists.FirstOrDefaultAsync(pl => pl.ParameterListId.Equals(parameterListId) && !pl.IsDeleted)) == null)
				{
					logger.Error("Cannot delete item of parameterlist {0} because the parameterlist doesn't exist.", parameterListId);
					throw new NotExistsException($"The parameterlist with the ID {parameterListId} either doesn't exist or was deleted!");
				}

				var item = await domainContext.ParameterListItems.FirstOrDefaultAsync(i => i.ParameterListItemId.Equals(parameterListItemId) && i.ParameterListId.Equals(parameterListId) && !i.IsDeleted);
				if (item == null)
				{
					throw new NotExistsException($"The item {parameterListItemId} doesn't exist or was deleted!");
				}

				// The row stays in the table; every item query here excludes it from now on.
				item.IsDeleted = true;
				item.DeletedAt = DateTime.UtcNow;

				await domainContext.SaveChangesAsync();

				logger.Information("Item {0} was deleted from parameterlist {1}.", item.ParameterListItemId, parameterListId);
			}
		}

		/// <summary>
		/// Deletes multiple items identified by its parameterlistItemIds.
		/// </summary>
		/// <param name="parameterListId"></param>
		/// <param name="parameterListItemIds"></param>
		/// <returns></returns>
		public async Task DeleteParameterListItemsAsync(int parameterListId, List<long> parameterListItemIds)
		{
			logger.Debug("Deleting items {0} from parameterlist {1}.", string.Join(",", parameterListItemIds), parameterListId);

			using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
			{
				var domainContext = innerLifetimeScope.Resolve<DomainContext>();

				if ((await domainContext.ParameterLists.FirstOrDefaultAsync(pl => pl.ParameterListId.Equals(parameterListId) && !pl.IsDeleted)) == null)
				{
					logger.Error("Cannot delete item of parameterlist {0} because the parameterlist doesn't exist.", parameterListId);
					throw new NotExistsException($"The parameterlist with the ID {parameterListId} either doesn't exist or was deleted!");
				}

				// Ids that don't exist, belong to another list or are already deleted are skipped
				// without error; the log still lists every requested id.
				var items = await domainContext.ParameterListItems.Where(i => parameterListItemIds.Contains(i.ParameterListItemId) && i.ParameterListId.Equals(parameterListId) && !i.IsDeleted).ToListAsync();
				foreach (var item in items)
				{
					// Each item gets its own UtcNow timestamp, and all flagged rows are written by
					// the single SaveChangesAsync below.
					item.IsDeleted = true;
					item.DeletedAt = DateTime.UtcNow;
				}

				await domainContext.SaveChangesAsync();

				logger.Information("Items {0} were deleted from parameterlist {1}.", string.Join(",", parameterListItemIds), parameterListId);
			}
		}

		#endregion Items

		#endregion ModifyData

		#region Helper

		/// <summary>
		/// Builds the stored JSON array for an item, one entry per field at the field's position in
		/// Fields, from values matched by position. Strings, DateTimes, bools and types the
		/// IsNumber check accepts become JSON values; null and missing positions become JSON null,
		/// and values past the field count are ignored. The field's resolved type appears only in
		/// the error log, so a value is stored whatever type its field declares.
		/// </summary>
		public JArray ItemValuesToJson(ParameterList parameterList, params object[] values)
		{
			var jArray = new JArray();
			for (int i = 0; i < parameterList.Fields.Count; i++)
			{
				var field = parameterList.Fields[i];
				// Resolved outside the try, so a field whose DataType isn't recognised throws out
				// of the whole call instead of being logged.
				var dataType = ResolveDataType(field.DataType);

				JValue jVal = null;
				if (i >= values.Length)
				{
					jVal = new JValue((object)null);
				}
				else
				{
					var val = values[i];
					try
					{
						if (val == null)
						{
							jVal = new JValue((object)null);
						}
						else if (val is string)
						{
							jVal = new JValue(val as string);
						}
						else if (val is DateTime)
						{
							jVal = new JValue((DateTime)val);
						}
						else if (val is bool)
						{
							jVal = new JValue((bool)val);
						}
						else if (val.GetType().IsNumber())
						{
							jVal = new JValue(val);
						}
						else
						{
							// Caught just below: the unsupported value is logged and jVal stays
							// null, so that position is stored as JSON null.
							throw new NotImplementedException($"The datatype '{val.GetType().Name}' is not supported by parameterlists!");
						}
					}
					catch (Exception)
					{
						logger.Error("The value at position {0} must be of type '{1}'. Its current type is '{2}'.", i, dataType.Name, val?.GetType().Name);
					}
				}

				// Added on every pass, even after a failure, so the returned array has exactly one
				// entry per field.
				jArray.Add(jVal);
			}

			return jArray;
		}

		/// <summary>
		/// Turns a stored JSON array back into values by position: scalar entries give their
		/// underlying .NET value, such as a string, long, double, bool, DateTime or null, while
		/// non-scalar entries are returned as the JToken itself. The parameterList argument is not
		/// read, and the result has as many entries as the array, which can differ from the field
		/// count.
		/// </summary>
		public List<object> ItemJsonToValues(ParameterList parameterList, JArray jArray)
		{
			return jArray.Select(val =>
			{
				if (val is JValue)
				{
					return ((JValue)val).Value;
				}
				else
				{
					return val;
				}
			}).ToList();
		}

		/// <summary>
		/// Maps a stored DataType name to a CLR type, ignoring case and surrounding whitespace;
		/// "Number" and "Decimal" both give decimal. Any other name, e.g. "Int32", throws
		/// NotImplementedException, and a null name fails at ToUpper.
		/// </summary>
		public Type ResolveDataType(string dataTypeString)
		{
			switch (dataTypeString.ToUpper().Trim())
			{
				case "STRING":
					return typeof(string);
				case "NUMBER":
				case "DECIMAL":
					return typeof(decimal);
				case "DATETIME":
					return typeof(DateTime);
				case "BOOLEAN":
					return typeof(bool);
				default:
					throw new NotImplementedException($"The datatype '{dataTypeString}' is invalid for parameterlist-fields!");
			}
		}

		#endregion
	}
}
