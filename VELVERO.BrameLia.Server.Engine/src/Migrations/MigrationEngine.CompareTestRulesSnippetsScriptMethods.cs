/*
 * Compares a V200 TestModel with the rows in a DomainContext, matching items to rows by id, for
 * test rules, snippets, script methods and parameter lists. An "existing" query pairs each model
 * item with each row of the same id, a "new" query returns model items with no row, and a
 * "missing" query returns rows with no model item. Each query first filters out soft-deleted rows
 * unless includeDeleted is true, then loads them with ToList, so matching runs in memory.
 */
using VELVERO.BrameLia.Server.Domain;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVERO.BrameLia.Server.Engine.Migrations
{
    public partial class MigrationEngine : IMigrationEngine
    {
        /// <summary>
        /// Flattens the rules of every test in the model and left-joins each row against them; a
        /// row with no match gets one null partner and is kept. Example: rows with TestRuleId 1 and
        /// 2 against model rules {1} return only row 2.
        /// </summary>
        private List<TestRule> getMissingTestRules(Domain.Model.V200.TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            return (from pCtxt in domainContext.TestRules.Where(p => includeDeleted || !p.IsDeleted).ToList()
                    from pModel in model.Tests.ToList().SelectMany(t => t.Rules).Where(p => pCtxt.TestRuleId == p.Id).DefaultIfEmpty()
                    select new { pCtxt, pModel })
                    .Where(a => a.pModel == null)
                    .Select(a => a.pCtxt)
                    .ToList();
        }

        private List<Tuple<Domain.Model.V200.Snippet, Domain.Snippet>> getExistingSnippets(Domain.Model.V200.TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            // An inner join, ordered by model.Snippets; a model snippet matching two rows yields
            // two tuples, and one with no row yields none.
            return model.Snippets.Join(domainContext.Snippets.Where(p => includeDeleted || !p.IsDeleted).ToList(), o => o.Id, i => i.SnippetId,
                (o, i) => new Tuple<Domain.Model.V200.Snippet, Domain.Snippet>(o, i)).ToList();
        }

        private List<Domain.Model.V200.Snippet> getNewSnippets(Domain.Model.V200.TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            // With includeDeleted false, a model snippet whose only row is soft-deleted has no
            // match here and so counts as new.
            return (from pModel in model.Snippets
                    from pCtxt in domainContext.Snippets.Where(p => includeDeleted || !p.IsDeleted).ToList().Where(p => pModel.Id == p.SnippetId).DefaultIfEmpty()
                    select new { pModel, pCtxt })
                    .Where(a => a.pCtxt == null)
                    .Select(a => a.pModel)
                    .ToList();
        }

        /// <summary>
        /// Mirror of getNewSnippets: it keeps the rows and drops those matched by any model
        /// snippet.
        /// </summary>
        private List<Snippet> getMissingSnippets(Domain.Model.V200.TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            return (from pCtxt in domainContext.Snippets.Where(p => includeDeleted || !p.IsDeleted).ToList()
                    from pModel in model.Snippets.Where(p => pCtxt.SnippetId == p.Id).DefaultIfEmpty()
                    select new { pCtxt, pModel })
                    .Where(a => a.pModel == null)
                    .Select(a => a.pCtxt)
                    .ToList();
        }

        /// <summary>
        /// Same inner join as getExistingSnippets, keyed on ScriptMethodId.
        /// </summary>
        private List<Tuple<Domain.Model.V200.ScriptMethod, Domain.ScriptMethod>> getExistingScriptMethods(Domain.Model.V200.TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            return model.ScriptMethods.Join(domainContext.ScriptMethods.Where(p => includeDeleted || !p.IsDeleted).ToList(), o => o.Id, i => i.ScriptMethodId,
                (o, i) => new Tuple<Domain.Model.V200.ScriptMethod, Domain.ScriptMethod>(o, i)).ToList();
        }

        /// <summary>
        /// Same left-join pattern as getNewSnippets, so soft-deleted rows are likewise treated as
        /// absent unless includeDeleted is true.
        /// </summary>
        private List<Domain.Model.V200.ScriptMethod> getNewScriptMethods(Domain.Model.V200.TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            return (from pModel in model.ScriptMethods
                    from pCtxt in domainContext.ScriptMethods.Where(p => includeDeleted || !p.IsDeleted).ToList().Where(p => pModel.Id == p.ScriptMethodId).DefaultIfEmpty()
                    select new { pModel, pCtxt })
                    .Where(a => a.pCtxt == null)
                    .Select(a => a.pModel)
                    .ToList();
        }

        /// <summary>
        /// Returns rows whose ScriptMethodId matches no model script method.
        /// </summary>
        private List<ScriptMethod> getMissingScriptMethods(Domain.Model.V200.TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            return (from pCtxt in domainContext.ScriptMethods.Where(p => includeDeleted || !p.IsDeleted).ToList()
                    from pModel in model.ScriptMethods.Where(p => pCtxt.ScriptMethodId == p.Id).DefaultIfEmpty()
                    select new { pCtxt, pModel })
                    .Where(a => a.pModel == null)
                    .Select(a => a.pCtxt)
                    .ToList();
        }

        /// <summary>
        /// Fields and Items are loaded with each list so the join result carries them;
        /// includeDeleted filters only the lists themselves.
        /// </summary>
        private List<Tuple<Domain.Model.V200.ParameterList, Domain.ParameterList>> getExistingParameterLists(Domain.Model.V200.TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            return model.ParameterLists.Join(domainContext.ParameterLists
                .Include(pl => pl.Fields)
                .Include(pl => pl.Items)
                .Where(p => includeDeleted || !p.IsDeleted).ToList()
                .Select(pl =>
                {
                    // Remove the marked items
                    pl.Items = pl.Items.Where(i => !i.IsDeleted).ToList();
                    // The same entity instance is returned, with its Items collection replaced by
                    // a new list of the items not marked deleted, whatever includeDeleted is.
                    return pl;
                }).ToList(), o => o.Id, i => i.ParameterListId,
                (o, i) => new Tuple<Domain.Model.V200.ParameterList, Domain.ParameterList>(o, i)).ToList();
        }
    }
}
