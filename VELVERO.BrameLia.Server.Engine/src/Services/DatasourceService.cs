/*
 * Manages datasource records stored through an Entity Framework DomainContext. Lookups skip
 * soft-deleted rows. Create and update first check the license feature for the datasource type,
 * then validate input, force the dialect for certain types and pass the entity through a per-type
 * helper before saving. Delete is a soft delete that is refused while undeleted dynamic probes
 * reference the datasource. Lookups and delete use the injected context, while create and update
 * resolve their own DomainContext from a child Autofac lifetime scope and save on it.
 */
using Autofac;

using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Datasources;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Licensing;

using Microsoft.EntityFrameworkCore;

using Serilog;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Services
{
  public class DatasourceService : IDatasourceService
  {
    private readonly IComponentContext componentContext;
    /// <summary>
    /// Parent scope from which create and update open a child scope per call, so their
    /// DomainContext and helper factory are disposed when the call ends.
    /// </summary>
    private readonly ILifetimeScope lifetimeScope;
    private readonly ILogger logger;
    private DomainContext domainContext;
    private readonly ILicensingContext licensingContext;


    public DatasourceService(
      IComponentContext componentContext,
      ILifetimeScope lifetimeScope,
      ILogger logger,
      DomainContext domainContext,
      ILicensingContext licensingContext)
    {
      this.componentContext = componentContext;
      this.lifetimeScope = lifetimeScope;
      this.logger = logger;
      this.domainContext = domainContext;
      this.licensingContext = licensingContext;
    }


    /// <summary>
    /// The query runs synchronously and the list is wrapped in a completed task. With
    /// includeDeleted false, rows whose IsDeleted is true are filtered out.
    /// </summary>
    public Task<List<Datasource>> GetAllDatasourcesAsync(bool includeDeleted = false)
    {
      List<Datasource> datasources = domainContext.Datasources
          .Where(ds => includeDeleted || !ds.IsDeleted)
          .ToList();
      return Task.FromResult(datasources);
    }


    /// <summary>
    /// The three single-record lookups share one pattern: the first undeleted match, or null when
    /// throwOnError is false, otherwise NotExistsException.
    /// </summary>
    public Task<Datasource> GetDatasourceByIdAsync(int datasourceId, bool throwOnError = true)
    {
      var datasource = domainContext.Datasources
          .FirstOrDefault(ds => ds.DatasourceId.Equals(datasourceId) &&
              !ds.IsDeleted);
      if (datasource == null && throwOnError)
        throw new NotExistsException($"A datasource with the id '{datasourceId}' doesn't exist!");
      return Task.FromResult(datasource);
    }


    public Task<Datasource> GetDatasourceByNameAsync(string name, bool throwOnError = true)
    {
      var datasource = domainContext.Datasources
          .FirstOrDefault(ds => ds.Name.Equals(name) &&
              !ds.IsDeleted);
      if (datasource == null && throwOnError)
        throw new NotExistsException("A datasource with the name '" + name + "' doesn't exist!");
      return Task.FromResult(datasource);
    }


    public Task<Datasource> GetDatasourceByGlobalIdAsync(string globalId, bool throwOnError = true)
    {
      var datasource = domainContext.Datasources
          .FirstOrDefault(ds => ds.GlobalId.Equals(globalId) &&
              !ds.IsDeleted);
      if (datasource == null && throwOnError)
        throw new NotExistsException("A datasource with the globalId '" + globalId + "' doesn't exist!");
      return Task.FromResult(datasource);
    }


    /// <summary>
    /// Forwards to the overload below with a null globalId.
    /// </summary>
    public Task<Datasource> CreateDatasourceAsync(string name, string description, DatasourceType type, int dialectId, string connectionString = null, Dictionary<string, Tuple<object, bool>> properties = null)
    {
      return CreateDatasourceAsync(null, name, description, type, dialectId, connectionString, properties);
    }


    /// <summary>
    /// Order matters: license check, then validation and dialect rules, then the name uniqueness
    /// test, and only then is an entity built and saved. Any throw before SaveChangesAsync leaves
    /// the database untouched.
    /// </summary>
    public async Task<Datasource> CreateDatasourceAsync(string globalId, string name, string description, DatasourceType type, int dialectId, string connectionString = null, Dictionary<string, Tuple<object, bool>> properties = null)
    {
      using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
      {
        try
        {
          // The NotLicensedException is logged here and rethrown unchanged to the caller.
          this.CheckDatasourceLicense(type, true);
        }
        catch (NotLicensedException e)
        {
          this.logger.Error(e, "Cannot create the datasource because the required license is not available.");
          throw;
        }
        DomainContext innerDomainContext = innerLifetimeScope.Resolve<DomainContext>();

        if (string.IsNullOrWhiteSpace(name))
        {
          throw new ArgumentNullException(nameof(name));
        }
        if (type == DatasourceType.OleDb && string.IsNullOrWhiteSpace(connectionString))
        {
          throw new ArgumentNullException("The connectionString-parameter must be set if the type of the datasource is 'Oledb'!", nameof(connectionString));
        }
        // For these types the caller's dialectId is ignored. For example, type Rest with dialectId
        // 5 is stored with the RestGet dialect.
        if (type == DatasourceType.Teradata)
        {
          if (string.IsNullOrWhiteSpace(connectionString))
          {
            throw new ArgumentNullException("The connectionString-parameter must be set if the type of the datasource is 'Teradata'!", nameof(connectionString));
          }
          dialectId = (int)DialectType.Teradata;
        }
        if (type == DatasourceType.Rest)
        {
          dialectId = (int)DialectType.RestGet;
        }
        if (type == DatasourceType.Sap)
        {
          dialectId = (int)DialectType.SapRfc;
        }
        if (type == DatasourceType.SAPTable)
        {
          dialectId = (int)DialectType.SapRfc;
        }
        if (type == DatasourceType.AzureDWH)
        {
          dialectId = (int)DialectType.Mssql;
        }
        if (type == DatasourceType.Fireboltdb)
        {
          dialectId = (int)DialectType.Generic;
        }
        // Only undeleted rows block the name, so a soft-deleted datasource's name can be reused.
        if (innerDomainContext.Datasources.Count(s => s.Name.Equals(name) && !s.IsDeleted) > 0)
        {
          throw new AlreadyExistsException();
        }

        // Name and description are trimmed, and a null description becomes an empty string.
        // ConnectionString and ConnectionStringProtected both receive the same trimmed value, or
        // null. DatasourceId is left at its default for the database to assign.
        Datasource datasource = new Datasource
        {
          GlobalId = globalId,
          DatasourceId = default,
          Name = name.Trim(),
          Description = (description ?? "").Trim(),
          Type = type,
          ConnectionString = connectionString?.Trim(),
          ConnectionStringProtected = connectionString?.Trim(),
          DialectId = dialectId,
          IsDeleted = false
        };

        // The factory picks a helper for this datasource, and the entity it returns replaces the
        // local one and is what gets added and saved.
        datasource = await innerLifetimeScope.Resolve<IDatasourceHelperFactory>()
            .Get(datasource)
            .WipeConnectionStringAsync(datasource);

        if (properties != null)
        {
          foreach (var p in properties)
          {
            // A value is stored encrypted only when its flag is true and it is a string. A flagged
            // non-string value is stored as a plain property.
            if (p.Value.Item2 && p.Value.Item1 is string)
              datasource.SetEncryptedProperty(p.Key, (string)p.Value.Item1);
            else
              datasource.SetProperty(p.Key, p.Value.Item1, false);
          }
        }

        innerDomainContext.Datasources.Add(datasource);
        await innerDomainContext.SaveChangesAsync();

        return datasource;
      }

    }


    /// <summary>
    /// Follows the create flow, but loads the existing undeleted row by id and changes it in place.
    /// Properties are replaced only when a dictionary is passed, and globalId only when it is
    /// non-blank.
    /// </summary>
    public async Task<Datasource> UpdateDatasourceAsync(int datasourceId, string name,
      string description, DatasourceType type, int dialectId,
      string connectionString = null, Dictionary<string, Tuple<object, bool>> properties = null,
      string globalId = null)
    {
      using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
      {
        try
        {
          this.CheckDatasourceLicense(type, true);
        }
        catch (NotLicensedException e)
        {
          this.logger.Error(e, "Cannot update the datasource because the required license is not available.");
          throw;
        }

        DomainContext innerDomainContext = innerLifetimeScope.Resolve<DomainContext>();

        if (string.IsNullOrWhiteSpace(name))
        {
          throw new ArgumentNullException(nameof(name));
        }
        if (type == DatasourceType.OleDb && string.IsNullOrWhiteSpace(connectionString))
        {
          throw new ArgumentNullException("The connectionString-parameter must be set if the type of the datasource is 'Oledb'!", nameof(connectionString));
        }
        if (type == DatasourceType.Teradata && string.IsNullOrWhiteSpace(connectionString))
        {
          throw new ArgumentNullException("The connectionString-parameter must be set if the type of the datasource is 'Teradata'!", nameof(connectionString));
        }
        if (type == DatasourceType.Teradata)
        {
          dialectId = (int)DialectType.Teradata;
        }
        if (type == DatasourceType.Rest)
        {
          dialectId = (int)DialectType.RestGet;
        }
        if (type == DatasourceType.Sap)
        {
          dialectId = (int)DialectType.SapRfc;
        }
        if (type == DatasourceType.SAPTable)
        {
          dialectId = (int)DialectType.SapRfc;
        }
        if (type == DatasourceType.AzureDWH)
        {
          dialectId = (int)DialectType.Mssql;
        }
        if (type == DatasourceType.Fireboltdb)
        {
          dialectId = (int)DialectType.Generic;
        }
        // The uniqueness test excludes this record, so saving under its own current name does not
        // raise AlreadyExistsException.
        if (innerDomainContext.Datasources.Count(s => s.Name.Equals(name) &&
                  !s.IsDeleted && !s.DatasourceId.Equals(datasourceId)) > 0)
        {
          throw new AlreadyExistsException();
        }

        Datasource datasource = innerDomainContext.Datasources
            .FirstOrDefault(s => s.DatasourceId.Equals(datasourceId) && !s.IsDeleted);
        if (datasource == null)
        {
          throw new NotExistsException();
        }
        // When the type changes and no connection string is given, a fixed default string is
        // filled in: a JSON endpoint configuration for Rest, a SQL provider string for every other
        // type.
        if (type != datasource.Type && string.IsNullOrWhiteSpace(connectionString))
        {
          if (type == DatasourceType.Rest)
          {
            connectionString = "{\"endpoint\":\"https://hostname.com/api/\",\"authenticationType\":\"NOAUTH\",\"authenticationKeyPosition\":\"HEADER\"}";
          }
          else
          {
            connectionString = "Provider=SQLNCLI11;Server=SERVER;Database=DATABASE; Trusted_Connection=yes;";
          }
        }
        datasource.Name = name.Trim();
        datasource.Description = (description ?? "").Trim();
        datasource.Type = type;
        datasource.DialectId = dialectId;
        // The raw argument is compared with the stored value. A null argument against a stored
        // string therefore counts as a change and clears the connection string.
        bool needsUpdate = connectionString != datasource.ConnectionString;
        if (!needsUpdate)
        {
          // Reading ConnectionStringProtected is done only to see whether it throws
          // CryptographicException. If it does, the value is rewritten even though the plain
          // string is unchanged.
          try
          {
            var decryptedValue = datasource.ConnectionStringProtected;
          }
          catch (CryptographicException)
          {
            needsUpdate = true;
          }
        }
        if (needsUpdate)
        {
          datasource.ConnectionStringProtected = connectionString?.Trim();
          datasource.ConnectionString = connectionString?.Trim();
        }

        datasource = await innerLifetimeScope.Resolve<IDatasourceHelperFactory>()
            .Get(datasource)
            .WipeConnectionStringAsync(datasource);

        // With a dictionary given, keys missing from it are removed before every entry is written.
        // With null, the existing properties stay as they are.
        if (properties != null)
        {
          // delete properties that are not present in the new properties
          foreach (var existingProp in datasource.GetProperties())
          {
            if (!properties.Any(p => p.Key.Equals(existingProp.Key)))
              datasource.UnsetProperty(existingProp.Key);
          }


          foreach (var p in properties)
          {
            // The same rule as in create: encrypt only flagged string values.
            if (p.Value.Item2 && p.Value.Item1 is string)
              datasource.SetEncryptedProperty(p.Key, (string)p.Value.Item1);
            else
              datasource.SetProperty(p.Key, p.Value.Item1, false);
          }
        }

        // A null or blank globalId keeps the stored one.
        if (!string.IsNullOrWhiteSpace(globalId))
        {
          datasource.GlobalId = globalId;
        }

        await innerDomainContext.SaveChangesAsync();

        return datasource;
      }
    }


    /// <summary>
    /// Returns true when the datasource is soft deleted. It returns false, with no change, while
    /// any undeleted dynamic probe still references it.
    /// </summary>
    public async Task<bool> DeleteDatasourceAsync(int datasourceId)
    {
      // With the default throwOnError, an unknown or already deleted id raises NotExistsException
      // here.
      Datasource datasource = await GetDatasourceByIdAsync(datasourceId);
      if (datasource == null)
      {
        throw new NotExistsException();
      }

      bool isDatasourceDeleted = false;
      // Only undeleted probes block deletion. The flag is saved on the injected context that
      // loaded the entity.
      if (!domainContext.DynamicProbes.Any(p => p.DatasourceId.Equals(datasourceId) && !p.IsDeleted))
      {
        datasource.IsDeleted = true;
        await domainContext.SaveChangesAsync();
        isDatasourceDeleted = true;
      }

      return isDatasourceDeleted;
    }


    /// <summary>
    /// Maps the datasource type to a license feature and asks the licensing context whether it is
    /// available. Types without a case need no license and always pass.
    /// </summary>
    public bool CheckDatasourceLicense(DatasourceType type, bool throwError = true)
    {
      var available = false;
      Feature? feature = null;

      // Each licensed group shares one feature: the SQL-style types, Teradata with Rest, and both
      // SAP types.
      switch (type)
      {
        case DatasourceType.OleDb:
        case DatasourceType.Sqloledb:
        case DatasourceType.AzureDWH:
        case DatasourceType.Fireboltdb:
          feature = Feature.SQL_DATASOURCES;
          available = this.licensingContext.IsFeatureAvailable(feature.Value);
          break;

        case DatasourceType.Teradata:
        case DatasourceType.Rest:
          feature = Feature.HABOOH_DATASOURCES;
          available = this.licensingContext.IsFeatureAvailable(feature.Value);
          break;

        case DatasourceType.Sap:
        case DatasourceType.SAPTable:
          feature = Feature.SAP_DATASOURCES;
          available = this.licensingContext.IsFeatureAvailable(feature.Value);
          break;

        // Because this branch sets available to true, a failure below always has a feature set, so
        // feature.Value cannot be read while null.
        default:
          available = true;
          break;
      }

      if (available)
      {
        return true;
      }
      else if (throwError)
      {
        // With throwError false the method returns false instead of throwing.
        throw new NotLicensedException(NotLicensedScopeType.Feature, feature.Value);
      }
      else
      {
        return false;
      }
    }

  }
}
