/*
 * Declares management of parameter lists, which are made of typed fields and sorted items. Lists
 * are created, looked up by code, name, int id or global id, updated and deleted. Fields and items
 * are added, updated and removed, and items are read all at once, filtered or paged. Item values
 * travel as params object arrays and are converted to and from JSON arrays against a list's
 * definition.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Results;
using Newtonsoft.Json.Linq;

namespace VELVERO.BrameLia.Server.Engine.ParameterLists
{
    public interface IParameterListManager
    {
        Task<ParameterListField> AddParameterListFieldAsync(int parameterListId, string name, string description, System.Type dataType, string allowedValues);
        /// <summary>
        /// Values come as a params array with no names, so each value is matched by its position.
        /// </summary>
        Task<ParameterListItem> AddParameterListItemAsync(int parameterListId, int sort, params object[] values);
        Task<ParameterList> CreateParameterListAsync(string globalId, string code, string name);
        Task<ParameterList> CreateParameterListAsync(string code, string name);
        Task DeleteParameterListAsync(int parameterListId);
        Task DeleteParameterListItemAsync(int parameterListId, long parameterListItemId);
        Task DeleteParameterListItemsAsync(int parameterListId, List<long> parameterListItemIds);
        /// <summary>
        /// Paging defaults to skip zero and take ten; for example, skip 20 with take 10 asks for
        /// the third page of ten.
        /// </summary>
        Task<PagedItemsResult<ParameterListItem>> GetItemsOfParameterListAsync(int parameterListId, List<ParameterListFilter> filters, string sortBy, long skip = 0, long take = 10);
        Task<List<ParameterListItem>> GetAllParameterListItemsAsync(int parameterListId);
        Task<List<ParameterListItem>> GetParameterListItemsFilteredAsync(int parameterListId, List<ParameterListFilter> filters);
        Task<List<ParameterList>> GetAllParameterListsAsync();
        /// <summary>
        /// In every lookup below, throwOnError defaults to true when the caller omits it.
        /// </summary>
        Task<ParameterList> GetParameterListByCodeAsync(string code, bool throwOnError = true);
        Task<ParameterList> GetParameterListByNameAsync(string name, bool throwOnError = true);
        Task<ParameterList> GetParameterListByIdAsync(int parameterListId, bool throwOnError = true);
        Task<ParameterList> GetParameterListByGlobalIdAsync(string globalId, bool throwOnError = true);
        Task<ParameterList> UpdateParameterListAsync(int parameterListId, string code, string name, string description);
        Task<ParameterListField> UpdateParameterListFieldAsync(int parameterListId, int parameterListFieldId, string name, string description, System.Type dataType, string allowedValues);
        Task<ParameterListItem> UpdateParameterListItemAsync(int parameterListId, long parameterListItemId, int sort, bool isActive, params object[] values);
        Task<ParameterListItem> GetParameterListItemByIdAsync(int parameterListId, long parameterListItemId);
        Task DeleteParameterListFieldsAsync(int parameterListId, List<int> parameterListFieldIds);
        /// <summary>
        /// ItemValuesToJson and ItemJsonToValues form a pair, and both work against the same
        /// ParameterList argument.
        /// </summary>
        JArray ItemValuesToJson(ParameterList parameterList, params object[] values);
        List<object> ItemJsonToValues(ParameterList parameterList, JArray jArray);
        System.Type ResolveDataType(string dataTypeString);
    }
}
