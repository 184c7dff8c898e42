#region

using System;
using System.Collections.Generic;
using System.Linq;
using VELVERO.BrameLia.Common.Extensions;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model.V200;
using Microsoft.EntityFrameworkCore;
using Model = VELVERO.BrameLia.Server.Domain.Model;
using Datasource = VELVERO.BrameLia.Server.Domain.Datasource;
using Suite = VELVERO.BrameLia.Server.Domain.Suite;
using Test = VELVERO.BrameLia.Server.Domain.Test;
using TestParameter = VELVERO.BrameLia.Server.Domain.TestParameter;
using Probe = VELVERO.BrameLia.Server.Domain.Probe;

#endregion

namespace VELVERO.BrameLia.Server.Engine.Migrations
{
    /// <summary>
    /// Defines the <see cref="MigrationEngine" />
    /// </summary>
    public partial class MigrationEngine : IMigrationEngine
    {

        #region Datasources
        /// <summary>
        /// Gets the NewDatasources
        /// </summary>
        /// <param name="model">Defines the model</param>
        /// <param name="domainContext">Defines the domainContext</param>
        /// <param name="includeDeleted">Defines the includeDeleted</param>
        /// <returns>The <see cref="List{Datasource}"/></returns>
        private List<Model.V200.Datasource> getNewDatasources(Model.V200.TestModel model,
            DomainContext domainContext,
            bool includeDeleted = false)
        {
            return model.Datasources.SelectMany(
                pModel =>
                domainContext.Datasources.Where(p => includeDeleted || !p.IsDeleted).ToList()
                    .Where(p => pModel.Id == p.DatasourceId).DefaultIfEmpty(),
                (pModel, pCtxt) => new { pModel, pCtxt })
                .Where(a => a.pCtxt == null)
                .Select(a => a.pModel)
                .ToList();
        }

        /// <summary>
        /// Gets the MissingDatasources
        /// </summary>
        /// <param name="model">Defines the model</param>
        /// <param name="domainContext">Defines the domainContext</param>
        /// <param name="includeDeleted">Defines the includeDeleted</param>
        /// <returns>The <see cref="List{Datasource}"/></returns>
        private List<Datasource> getMissingDatasources(Model.V200.TestModel model,
            DomainContext domainContext,
            bool includeDeleted = false)
        {
            return domainContext.Datasources.Where(p => includeDeleted || !p.IsDeleted)
                .ToList().SelectMany(
                    pCtxt =>
                    model.Datasources.Where(p => pCtxt.DatasourceId == p.Id).DefaultIfEmpty(),
                    (pCtxt, pModel) => new { pCtxt, pModel })
                .Where(a => a.pModel == null)
                .Select(a => a.pCtxt)
                .ToList();
        }
        #endregion

        #region Suites

        /// <summary>
        /// Gets the NewSuites
        /// </summary>
        /// <param name="model">Defines the model</param>
        /// <param name="domainContext">Defines the domainContext</param>
        /// <returns>The <see cref="List{Suite}"/></returns>
        private List<Model.V200.Suite> getNewSuites(Model.V200.TestModel model,
            DomainContext domainContext)
        {
            return model.Suites.SelectMany(
                pModel =>
                domainContext.Suites.ToList().Where(p => pModel.Id == p.SuiteId).DefaultIfEmpty(),
                (pModel, pCtxt) => new { pModel, pCtxt })
                .Where(a => a.pCtxt == null)
                .Select(a => a.pModel)
                .ToList();
        }

        /// <summary>
        /// Gets the ExistingSuites
        /// </summary>
        /// <param name="model">Defines the model</param>
        /// <param name="domainContext">Defines the domainContext</param>
        /// <returns>The <see cref="List{Tuple{Suite, Suite}}"/></returns>
        private List<System.Tuple<Model.V200.Suite, Suite>> getExistingSuites(Model.V200.TestModel model,
            DomainContext domainContext)
        {
            return model.Suites.Join(domainContext.Suites.ToList(), o => o.Id, i => i.SuiteId,
                new Func<Model.V200.Suite, Suite, System.Tuple<Model.V200.Suite, Suite>>((o, i) => new System.Tuple<Model.V200.Suite, Suite>(o, i))).ToList();
        }

        /// <summary>
        /// Gets the MissingSuites
        /// </summary>
        /// <param name="model">Defines the model</param>
        /// <param name="domainContext">Defines the domainContext</param>
        /// <returns>The <see cref="List{Suite}"/></returns>
        private List<Suite> getMissingSuites(Model.V200.TestModel model, DomainContext domainContext)
        {
            return domainContext.Suites.ToList().SelectMany(
                pCtxt =>
                model.Suites.Where(p => pCtxt.SuiteId == p.Id).DefaultIfEmpty(),
                (pCtxt, pModel) => new { pCtxt, pModel })
                .Where(a => a.pModel == null)
                .Select(a => a.pCtxt)
                .ToList();
        }
        #endregion

        #region Tests

        /// <summary>
        /// Gets the ExistingTests
        /// </summary>
        /// <param name="model">Defines the model</param>
        /// <param name="domainContext">Defines the domainContext</param>
        /// <param name="includeDeleted">Defines the includeDeleted</param>
        /// <returns>The <see cref="List{Tuple{Test, Test}}"/></returns>
        private List<System.Tuple<Model.V200.Test, Test>> getExistingTests(Model.V200.TestModel model,
            DomainContext domainContext,
            bool includeDeleted = false)
        {
            return model.Tests.Join(domainContext.Tests.Include(t => t.Parameters).Where(p => includeDeleted || !p.IsDeleted).ToList(), o => o.Id, i => i.TestId,
                new Func<Model.V200.Test, Test, System.Tuple<Model.V200.Test, Test>>((o, i) => new System.Tuple<Model.V200.Test, Test>(o, i))).ToList();
        }

        /// <summary>
        /// Gets the NewTests
        /// </summary>
        /// <param name="model">Defines the model</param>
        /// <param name="domainContext">Defines the domainContext</param>
        /// <param name="includeDeleted">Defines the includeDeleted</param>
        /// <returns>The <see cref="List{Test}"/></returns>
        private List<Model.V200.Test> getNewTests(Model.V200.TestModel model,
            DomainContext domainContext,
            bool includeDeleted = false)
        {
            return model.Tests.SelectMany(
                pModel =>
                domainContext.Tests.Include(t => t.Parameters).Where(p => includeDeleted || !p.IsDeleted).ToList()
                    .Where(p => pModel.Id == p.TestId).DefaultIfEmpty(),
                (pModel, pCtxt) => new { pModel, pCtxt })
                .Where(a => a.pCtxt == null)
                .Select(a => a.pModel)
                .ToList();
        }

        /// <summary>
        /// Gets the MissingTests
        /// </summary>
        /// <param name="model">Defines the model</param>
        /// <param name="domainContext">Defines the domainContext</param>
        /// <param name="includeDeleted">Defines the includeDeleted</param>
        /// <returns>The <see cref="List{Test}"/></returns>
        private List<Test> getMissingTests(Model.V200.TestModel model,
            DomainContext domainContext,
            bool includeDeleted = false)
        {
            return domainContext.Tests.Include(t => t.Parameters).Where(p => includeDeleted || !p.IsDeleted)
                .ToList().SelectMany(
                    pCtxt =>
                    model.Tests.Where(p => pCtxt.TestId == p.Id).DefaultIfEmpty(),
                    (pCtxt, pModel) => new { pCtxt, pModel })
                .Where(a => a.pModel == null)
                .Select(a => a.pCtxt)
                .ToList();
        }

        /// <summary>
        /// Gets the ExistingProbes
        /// </summary>
        /// <param name="modelTest">Defines the modelTest</param>
        /// <param name="domainTest">Defines the domainTest</param>
        /// <param name="domainContext">Defines the domainContext</param>
        /// <param name="includeDeleted">Defines the includeDeleted</param>
        /// <returns>The <see cref="List{Tuple{Probe, Probe}}"/></returns>
        private List<System.Tuple<Model.V200.Probe, Probe>> getExistingProbes(Model.V200.Test modelTest, Test domainTest,
            DomainContext domainContext,
            bool includeDeleted = false)
        {
            return
                modelTest.Probes.Join(
                    domainContext.Probes.Where(p => (includeDeleted || !p.IsDeleted) && p.TestId == domainTest.TestId)
                        .ToList(), o => o.Id, i => i.ProbeId,
                    new Func<Model.V200.Probe, Probe, System.Tuple<Model.V200.Probe, Probe>>(
                        (o, i) => new System.Tuple<Model.V200.Probe, Probe>(o, i))).ToList();
        }
        #endregion
    }
}
