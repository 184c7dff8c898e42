/*
 * Compares a definition TestModel with what DomainContext stores for parameter lists, their fields
 * and their items. A model element and a stored row are paired when the model Id equals the row's
 * ParameterListId, ParameterListFieldId or ParameterListItemId. The "new" helpers return model
 * elements with no stored partner, the "missing" helpers return stored rows with no model partner,
 * and the "existing" helpers return the matched pairs. Stored rows are pulled into memory with
 * ToList before matching, so every comparison runs as LINQ to Objects. Both list helpers also
 * overwrite each loaded list's Items collection with its non-deleted items.
 */
using VELVERO.BrameLia.Server.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace VELVERO.BrameLia.Server.Engine.Migrations
{
    using VELVERO.BrameLia.Server.Domain.Model.V200;

    /// <summary>
    /// Migration Engine
    /// </summary>
    public partial class MigrationEngine : IMigrationEngine
    {
        /// <summary>
        /// Returns all ParameterListModels from definition model that do not exists within the dbContext.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="domainContext"></param>
        /// <param name="includeDeleted"></param>
        /// <returns></returns>
        private List<ParameterList> getNewParameterLists(TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            // Left anti-join: for each model list, the stored lists are loaded and narrowed to the
            // one with the same id. DefaultIfEmpty yields a single null when no stored list
            // matches, and only those null pairs survive. For example, model ids {A, B} against
            // stored {A} return model list B. Because the load sits inside the lambda, the
            // database is queried once per model list.
            return model.ParameterLists
                .SelectMany(pModel => domainContext.ParameterLists.Include(pl => pl.Fields)
                                                                  .Include(pl => pl.Items)
                                                                  .Where(p => includeDeleted || !p.IsDeleted)
                                                                  .ToList()
                                                                  .Select(pl =>
                                                                  {
                                                                      // Loaded lists keep only their non-deleted items.
                                                                      // Deleted items are dropped even when includeDeleted
                                                                      // is true, because that flag governs only whether
                                                                      // deleted lists themselves are loaded.
                                                                      pl.Items = pl.Items.Where(i => !i.IsDeleted).ToList();

                                                                      return pl;
                                                                  })
                                                                  .ToList()
                                                                  .Where(p => pModel.Id == p.ParameterListId)
                                                                  .DefaultIfEmpty(), (pModel, pCtxt) => new { pModel, pCtxt })
                .Where(a => a.pCtxt == null)
                .Select(a => a.pModel)
                .ToList();
        }

        /// <summary>
        /// Returns all ParameterLists that do not exists within the definition model.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="domainContext"></param>
        /// <param name="includeDeleted"></param>
        /// <returns></returns>
        private List<Domain.ParameterList> getMissingParameterLists(TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            // Reverse of getNewParameterLists: every stored list is checked against all model
            // lists, with deleted lists included only when includeDeleted is set. A stored list
            // whose ParameterListId matches no model Id pairs with null and is returned, with its
            // Items already trimmed to non-deleted ones.
            return domainContext.ParameterLists.Include(pl => pl.Fields)
                                               .Include(pl => pl.Items)
                                               .Where(p => includeDeleted || !p.IsDeleted)
                                               .ToList()
                                               .Select(pl =>
                                               {
                                                   pl.Items = pl.Items.Where(i => !i.IsDeleted).ToList();
                                                   return pl;
                                               })
                                               .ToList()
                                               .SelectMany(pCtxt => model.ParameterLists
                                                                         .Where(p => pCtxt.ParameterListId == p.Id)
                                                                         .DefaultIfEmpty(), (pCtxt, pModel) => new { pCtxt, pModel })
                                               .Where(a => a.pModel == null)
                                               .Select(a => a.pCtxt)
                                               .ToList();
        }

        /// <summary>
        /// Returns a mapping between all ParameterListModels and ParameterListField instances.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="domainContext"></param>
        /// <param name="includeDeleted"></param>
        /// <returns></returns>
        private List<Tuple<ParameterListField, Domain.ParameterListField>> getExistingParameterListFields(TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            // Inner join of every field of every model list with all stored fields. Model fields
            // without a stored row are dropped, and a model field that matches several stored rows
            // yields one tuple per row.
            return model.ParameterLists
                        .SelectMany(pl => pl.Fields)
                        .Join(domainContext.ParameterListFields.ToList(), o => o.Id, i => i.ParameterListFieldId, (o, i) => new Tuple<ParameterListField, Domain.ParameterListField>(o, i))
                        .ToList();
        }

        /// <summary>
        /// Returns all ParameterListField instances from definition model that do not exists within domainContext.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="domainContext"></param>
        /// <param name="includeDeleted"></param>
        /// <returns></returns>
        private List<ParameterListField> getNewParameterListFields(TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            // Fields are flattened across all model lists and anti-joined against the whole stored
            // field table, which is reloaded for each model field. A model field is returned when
            // no stored row has its Id as ParameterListFieldId, regardless of which list either
            // side belongs to.
            return model.ParameterLists
                        .SelectMany(pl => pl.Fields)
                        .SelectMany(pModel => domainContext.ParameterListFields.ToList()
                                                                               .Where(p => pModel.Id == p.ParameterListFieldId)
                                                                               .DefaultIfEmpty(), (pModel, pCtxt) => new { pModel, pCtxt })
                        .Where(a => a.pCtxt == null)
                        .Select(a => a.pModel)
                        .ToList();
        }

        /// <summary>
        /// Returns all ParameterListFields that do not exists within the definition model.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="domainContext"></param>
        /// <param name="includeDeleted"></param>
        /// <returns></returns>
        private List<Domain.ParameterListField> getMissingParameterListFields(TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            // The stored fields are loaded once, with no IsDeleted filter. Each one is returned
            // when no field in any model list carries its ParameterListFieldId; for example,
            // stored {F1, F2} against model fields {F1} gives F2.
            return domainContext.ParameterListFields.ToList()
                                                    .SelectMany(pCtxt => model.ParameterLists.SelectMany(pl => pl.Fields)
                                                                                             .Where(p => pCtxt.ParameterListFieldId == p.Id)
                                                                                             .DefaultIfEmpty(), (pCtxt, pModel) => new { pCtxt, pModel })
                                                    .Where(a => a.pModel == null)
                                                    .Select(a => a.pCtxt)
                                                    .ToList();
        }

        /// <summary>
        /// Returns a mapping between all ParameterListItemModels and ParameterListItem instances.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="domainContext"></param>
        /// <param name="includeDeleted"></param>
        /// <returns></returns>
        private List<Tuple<ParameterListItem, Domain.ParameterListItem>> getExistingParameterListItems(TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            // Flattened model items are inner-joined with stored items, and includeDeleted decides
            // whether deleted stored rows can be matched. Model items with no stored counterpart
            // are left out of the result.
            return model.ParameterLists
                        .SelectMany(pl => pl.Items)
                        .Join(domainContext.ParameterListItems.Where(p => includeDeleted || !p.IsDeleted).ToList(), o => o.Id, i => i.ParameterListItemId, (o, i) => new Tuple<ParameterListItem, Domain.ParameterListItem>(o, i))
                        .ToList();
        }
    }
}
