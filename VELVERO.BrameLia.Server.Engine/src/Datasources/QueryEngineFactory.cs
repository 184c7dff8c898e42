/*
 * Chooses the IQueryEngine for a datasource by resolving a keyed registration from the Autofac
 * lifetime scope. OleDb sources are keyed by their dialect, and other non-SAP sources by their
 * DatasourceType. SAP sources are keyed by a query type read out of the query text, or by
 * SapQueryType.Query when no query is given. Resolution happens on every call, so the lifetime of
 * the returned engine follows its registration in the container.
 */
using Autofac;

using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Datasources.SAP;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    public class QueryEngineFactory : IQueryEngineFactory
    {
        /// <summary>
        /// Injected at construction and used for every keyed resolution below.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;

        public QueryEngineFactory(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        public IQueryEngine Get(Datasource datasource, string query)
        {
             IQueryEngine retVal = null;
            switch (datasource.Type)
            {
                case DatasourceType.OleDb:
                    retVal = this.resolveOledbQueryEngine(datasource);
                    break;
                case DatasourceType.Sap:
                    // A null query cannot be inspected, so the Query key is used; otherwise the
                    // query text decides which engine is chosen.
                    retVal = query == null ? lifetimeScope.ResolveKeyed<IQueryEngine>(SapQueryType.Query) : this.resolveSapQueryEngine(query);
                    break;
                default:
                    retVal = lifetimeScope.ResolveKeyed<IQueryEngine>(datasource.Type);
                    if (retVal == null)
                    {
                        throw new System.ApplicationException($"Cannot find an IQueryEngine-implementation for the DatasourceTyp '{datasource.Type.ToString()}'!");
                    }
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Reads the value of a type property from JSON-like query text by string search rather
        /// than by parsing. Four spellings are tried in order, quoted or not and with or without a
        /// space before the colon, and the match is case-sensitive. The quoted value is then parsed
        /// case-insensitively into SapQueryType and used as the key.
        /// </summary>
        private IQueryEngine resolveSapQueryEngine(string query)
        {
            var queryTypeIndex = query.IndexOf("type:");
            var queryType = queryTypeIndex == -1 ? query : query.Substring(queryTypeIndex + 5);
            if (queryTypeIndex == -1)
            {
                queryTypeIndex = query.IndexOf("type :");
                queryType = queryTypeIndex == -1 ? query : query.Substring(queryTypeIndex + 5);
            }
            if (queryTypeIndex == -1)
            {
                queryTypeIndex = query.IndexOf("\"type\":");
                queryType = queryTypeIndex == -1 ? query : query.Substring(queryTypeIndex + 7);
            }
            if (queryTypeIndex == -1)
            {
                queryTypeIndex = query.IndexOf("\"type\" :");
                queryType = queryTypeIndex == -1 ? query : query.Substring(queryTypeIndex + 7);
            }

            if (queryTypeIndex == -1)
            {
                throw new System.Exception($"Couldn' find the type-property within the query '{query}'!");
            }

            // A single quote within the first five characters after the match selects a
            // single-quoted value. Otherwise the text between the next two double quotes is taken,
            // and a missing closing quote leaves it empty. Example: {"type":"Query"} matches
            // "type": and yields Query.
            var sqType = "";
            if (queryType.IndexOf("'") >= 0 && queryType.IndexOf("'") < 5)
            {
                queryType = queryType.Substring(queryType.IndexOf("'") + 1);
                queryType = queryType.Substring(0, queryType.IndexOf("'"));
                sqType = queryType;
            }
            else
            {
                queryType = queryType.Substring(queryType.IndexOf("\"") + 1);
                queryType = queryType.IndexOf("\"") >= 0 ? queryType.Substring(0, queryType.IndexOf("\"")) : "";
                sqType = queryType;
            }

            if (string.IsNullOrWhiteSpace(sqType))
            {
                throw new System.Exception($"The type-property is missing in the JSON-object within the query '{query}'!");
            }

            SapQueryType queryTypeEnum;
            try
            {
                // Enum.Parse throws for an unknown name, and the catch replaces that error with a
                // message naming the requested type.
                queryTypeEnum = (SapQueryType)System.Enum.Parse(typeof(SapQueryType), sqType, true);
            }
            catch
            {
                throw new System.Exception($"The query-type '{sqType}' is unknown!");
            }

            IQueryEngine retVal = this.lifetimeScope.ResolveKeyed<IQueryEngine>(queryTypeEnum);
            if (retVal == null)
            {
                throw new System.ApplicationException($"Cannot find an IQueryEngine-implementation for the SAP Query Type '{sqType}'!");
            }

            return retVal;
        }

        /// <summary>
        /// The integer DialectId is cast to DialectType and used as the key. A missing registration
        /// makes ResolveKeyed throw, and that error is rethrown with the dialect in the message.
        /// </summary>
        private IQueryEngine resolveOledbQueryEngine(Datasource datasource)
        {
            var dialectId = DialectType.Generic;
            try
            {
                dialectId = (DialectType)datasource.DialectId;
            }
            catch (System.Exception)
            {
                throw new System.Exception($"Couldn't find a query-engine for the dialect with the ID {datasource.DialectId}!");
            }

            IQueryEngine retVal = null;

            try
            {
                retVal = lifetimeScope.ResolveKeyed<IQueryEngine>(dialectId);
            }
            catch (System.Exception)
            {
                throw new System.Exception($"The dialect {dialectId} is an unknown OLEDB dialect!");
            }

            return retVal;
        }
    }

}
