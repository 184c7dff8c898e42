/*
 * Compares probes and parameters of an incoming V200 model with stored rows using the same
 * existing/new/missing pattern: an inner join on Id against ProbeId or ParameterId for matches,
 * and query-syntax left anti-joins, where DefaultIfEmpty gives a null partner, for new and missing
 * items. Test-scoped overloads restrict stored rows to domainTest.TestId; the probe methods also
 * skip deleted rows unless includeDeleted is true, while the parameter methods apply no deleted
 * filter.
 */
namespace VELVERO.BrameLia.Server.Engine.Migrations
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using VELVERO.BrameLia.Server.Domain;
  using Model = VELVERO.BrameLia.Server.Domain.Model;
  public partial class MigrationEngine: IMigrationEngine
  {
    #region Perform
    private List<Model.V200.Probe> getNewProbes( Model.V200.Test modelTest,Test domainTest, DomainContext domainContext, bool includeDeleted = false )
    {
      // The stored probe list is reloaded for each model probe because its query sits inside the
      // second from clause.
      return (from pModel in modelTest.Probes
                        from p in domainContext.Probes.Where( p => ( includeDeleted || !p.IsDeleted ) && p.TestId == domainTest.TestId ).ToList()
                        .Where( p => pModel.Id == p.ProbeId ).DefaultIfEmpty()
              select new { pModel, pCtxt = p })
              .Where( a => a.pCtxt == null )
              .Select( a => a.pModel )
              .ToList();
    }
    private List<Probe> getMissingProbes( Model.V200.Test modelTest, Test domainTest, DomainContext domainContext, bool includeDeleted = false )
    {
      // Stored probes of this test are loaded once; each is kept only when the test's model probes
      // hold no probe with its id, e.g. stored {4,5} against model {5} returns 4.
      return ( from pCtxt in domainContext.Probes.Where( p => ( includeDeleted || !p.IsDeleted ) && p.TestId == domainTest.TestId ).ToList()
               from pModel in modelTest.Probes
                           .Where( p => pCtxt.ProbeId == p.Id ).DefaultIfEmpty()
               select new { pCtxt, pModel } ).Where( a => a.pModel == null )
               .Select( a => a.pCtxt )
               .ToList();
    }
    private List<Tuple<Model.V200.Probe, Probe>> getExistingProbes(Model.V200.TestModel model, DomainContext domainContext, bool includeDeleted = false )
    {
      // Flattens probes of all model tests; a stored probe joins by id whatever test it belongs
      // to, so matching does not check TestId.
      return model.Tests.ToList()
        .SelectMany( t => t.Probes )
        .Join( domainContext.Probes.Where( p => includeDeleted || !p.IsDeleted ).ToList(),
        o => o.Id,
        i => i.ProbeId,
        ( o, i ) =>
        new Tuple<Model.V200.Probe, Probe>( o, i )
        ).ToList();
    }
    private List<Model.V200.Probe> getNewProbes( Model.V200.TestModel model, DomainContext domainContext, bool includeDeleted = false )
    {
      // A model probe is new when no non-deleted stored probe, in any test, has its id; with
      // includeDeleted a deleted row also counts as a match.
      return ( from pModel in model.Tests.ToList().SelectMany( t => t.Probes )
               from p in domainContext.Probes.Where( p => includeDeleted || !p.IsDeleted ).ToList()
                           .Where( p => pModel.Id == p.ProbeId ).DefaultIfEmpty()
               select new { pModel, pCtxt = p } )
              .Where( a => a.pCtxt == null )
              .Select( a => a.pModel )
              .ToList();
    }
    private List<Probe> getMissingProbes( Model.V200.TestModel model, DomainContext domainContext, bool includeDeleted = false )
    {
      // Each stored probe is checked against every probe of every model test, so a probe moved
      // between tests in the model is not missing.
      return ( from pCtxt in domainContext.Probes.Where( p => includeDeleted || !p.IsDeleted ).ToList()
               from pModel in model.Tests.ToList().SelectMany( t => t.Probes )
                            .Where( p => pCtxt.ProbeId == p.Id ).DefaultIfEmpty()
               select new { pCtxt, pModel } ).Where( a => a.pModel == null )
               .Select( a => a.pCtxt )
               .ToList();
    }

    /// <summary>
    /// Stored parameters are narrowed to this test only; deleted rows are not filtered out.
    /// </summary>
    private List<Tuple<Model.V200.Parameter, TestParameter>> getExistingParameters( Model.V200.Test modelTest, Test domainTest, DomainContext domainContext)
    {
      return modelTest.Parameters
        .Join( domainContext.Parameters.Where( p => p.TestId == domainTest.TestId ).ToList(),
        o => o.Id,
        i => i.ParameterId,
        ( o, i ) =>
        new Tuple<Model.V200.Parameter, TestParameter>( o, i )
        ).ToList();
    }
    private List<Model.V200.Parameter> getNewParameters( Model.V200.Test modelTest, Test domainTest, DomainContext domainContext)
    {
      return ( from pModel in modelTest.Parameters
               from p in domainContext.Parameters.Where( p => p.TestId == domainTest.TestId ).ToList()
                           .Where( p => pModel.Id == p.ParameterId ).DefaultIfEmpty()
               select new { pModel, pCtxt = p } )
              .Where( a => a.pCtxt == null )
              .Select( a => a.pModel )
              .ToList();
    }
    private List<TestParameter> getMissingParameters( Model.V200.Test modelTest, Test domainTest, DomainContext domainContext)
    {
      return ( from pCtxt in domainContext.Parameters.Where( p => p.TestId == domainTest.TestId ).ToList()
               from pModel in modelTest.Parameters
                            .Where( p => pCtxt.ParameterId == p.Id ).DefaultIfEmpty()
               select new { pCtxt, pModel } ).Where( a => a.pModel == null )
               .Select( a => a.pCtxt )
               .ToList();
    }
    #endregion Perform
  }
}
