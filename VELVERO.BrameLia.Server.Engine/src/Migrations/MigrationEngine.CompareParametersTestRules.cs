/*
 * Compares the parameters and test rules of an incoming V200 test model with the rows stored in
 * the domain context, in three sets: pairs that match by id (existing), model items with no stored
 * row (new), and stored rows with no model item (missing). Matching runs in memory after ToList
 * loads the domain rows, keyed on model Id against ParameterId or TestRuleId. The test-scoped rule
 * overloads narrow stored rows to one domain test's TestId; the model-wide overloads flatten every
 * model test and scan the whole table. For model ids {1,2} and stored {2,3}: existing (2,2), new
 * 1, missing 3.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model.V200;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Serilog;

namespace VELVERO.BrameLia.Server.Engine.Migrations
{
    public partial class MigrationEngine : IMigrationEngine
    {
        /// <summary>
        /// Inner join: a model parameter with two stored rows of the same ParameterId yields two
        /// pairs, and one with none yields nothing. Every stored parameter, across all tests, takes
        /// part in the match.
        /// </summary>
        private List<Tuple<Server.Domain.Model.V200.Parameter, Server.Domain.TestParameter>> getExistingParameters(TestModel model, DomainContext domainContext)
        {
            var result = model.Tests.ToList()
                                    .SelectMany(t => t.Parameters)
                                    .Join(
                                        domainContext.Parameters.ToList(), 
                                        o => o.Id,
                                        i => i.ParameterId,
                                        (o, i) => new Tuple<Server.Domain.Model.V200.Parameter, Server.Domain.TestParameter>(o, i)
                                    );

            return result.ToList();
        }

        private List<Server.Domain.Model.V200.Parameter> getNewParameters(TestModel model, DomainContext domainContext)
        {
            // Left anti-join: DefaultIfEmpty supplies a null partner when no stored row matches,
            // and only those null-partnered model parameters are kept. The table query sits inside
            // the lambda, so it is loaded once per model parameter.
            var result = model.Tests.ToList()
                                    .SelectMany(t => t.Parameters)
                                    .SelectMany(pModel => 
                                            domainContext.Parameters.ToList()
                                                .Where(p => pModel.Id == p.ParameterId)
                                                .DefaultIfEmpty()
                                                .Select(pCtxt => new 
                                                    {
                                                        pModel, 
                                                        pCtxt
                                                    })
                                    )
                                    .Where(a => a.pCtxt == null)
                                    .Select(a => a.pModel);

            return result.ToList();
        }

        
        private List<Server.Domain.TestParameter> getMissingParameters(TestModel model, DomainContext domainContext)
        {
            // Mirror of the new-parameter query: each stored parameter is kept only when no
            // parameter of any model test has its id, so a parameter moved to another test in the
            // model still counts as present.
            var result = domainContext.Parameters.ToList()
                .SelectMany(pCtxt => model.Tests.ToList()
                                        .SelectMany(t => t.Parameters)
                                        .Where(p => pCtxt.ParameterId == p.Id)
                                        .DefaultIfEmpty()
                                        .Select(pModel => new { pCtxt, pModel })
                )
                .Where(a => a.pModel == null)
                .Select(a => a.pCtxt);

            return result.ToList();
        }

        private List<Tuple<Server.Domain.Model.V200.TestRule, Server.Domain.TestRule>> getExistingTestRules(Server.Domain.Model.V200.Test modelTest, Domain.Test domainTest, DomainContext domainContext)
        {
            // Only rules of the given domain test are candidates, and deleted rules are not
            // excluded, so a deleted stored rule can still pair with a model rule.
            var result = modelTest.Rules
                .Join(
                    domainContext.TestRules.Where(p => p.TestId == domainTest.TestId).ToList(),
                    o => o.Id,
                    i => i.TestRuleId,
                    (o, i) => new Tuple<Server.Domain.Model.V200.TestRule, Server.Domain.TestRule>(o, i)
                );

            return result.ToList();
        }

        private List<Server.Domain.Model.V200.TestRule> getNewTestRules(Server.Domain.Model.V200.Test modelTest, Domain.Test domainTest, DomainContext domainContext)
        {
            // With no deleted filter, a model rule whose only stored counterpart is marked deleted
            // is not reported as new.
            var result = modelTest.Rules.SelectMany(pModel =>
                                                    domainContext.TestRules.Where(p => p.TestId == domainTest.TestId).ToList()
                                                                .Where(p => pModel.Id == p.TestRuleId)
                                                                .DefaultIfEmpty()
                                                                .Select(pCtxt => new 
                                                                    {
                                                                        pModel, 
                                                                        pCtxt
                                                                    })
                                    )
                                    .Where(a => a.pCtxt == null)
                                    .Select(a => a.pModel);

            return result.ToList();
        }

        private List<Server.Domain.TestRule> getMissingTestRules(Server.Domain.Model.V200.Test modelTest, Domain.Test domainTest, DomainContext domainContext, bool includeDeleted = false)
        {
            // Unlike the two overloads above, stored rules marked deleted are skipped unless
            // includeDeleted is true, so by default a deleted rule absent from the model is not
            // returned as missing.
            var result = domainContext.TestRules.Where(p => (includeDeleted || !p.IsDeleted) && p.TestId == domainTest.TestId).ToList()
                .SelectMany(pCtxt => modelTest.Rules
                                        .Where(p => pCtxt.TestRuleId == p.Id)
                                        .DefaultIfEmpty()
                                        .Select(pModel => new { pCtxt, pModel })
                )
                .Where(a => a.pModel == null)
                .Select(a => a.pCtxt);

            return result.ToList();
        }

        
        private List<Tuple<Server.Domain.Model.V200.TestRule, Server.Domain.TestRule>> getExistingTestRules(TestModel model, DomainContext domainContext)
        {
            // Model-wide variant: rules of every model test are flattened and joined against the
            // whole TestRules table, deleted rows included.
            var result = model.Tests.ToList()
                                            .SelectMany(t => t.Rules)
                                            .Join(
                                                domainContext.TestRules.ToList(),
                                                o => o.Id,
                                                i => i.TestRuleId,
                                                (o, i) => new Tuple<Server.Domain.Model.V200.TestRule, Server.Domain.TestRule>(o, i)
                                            );

            return result.ToList();
        }

        private List<Server.Domain.Model.V200.TestRule> getNewTestRules(TestModel model, DomainContext domainContext)
        {
            // A model rule is new only when no stored rule anywhere carries its id, regardless of
            // which test owns it; TestRules is loaded once per model rule.
            var result = model.Tests.ToList()
                                    .SelectMany(t => t.Rules)
                                    .SelectMany(pModel => 
                                            domainContext.TestRules.ToList()
                                                .Where(p => pModel.Id == p.TestRuleId)
                                                .DefaultIfEmpty()
                                                .Select(pCtxt => new 
                                                    {
                                                        pModel,
                                                        pCtxt
                                                    })
                                    )
                                    .Where(a => a.pCtxt == null)
                                    .Select(a => a.pModel);

            return result.ToList();
        }
    }
}
