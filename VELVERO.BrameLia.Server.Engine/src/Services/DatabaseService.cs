/*
 * Reports SQL Server LocalDB versions and instances and creates LocalDB instances through
 * SqlLocalDbApi, and checks a full SQL Server instance by opening short-lived SqlClient
 * connections. The LocalDB methods do their work synchronously and hand back already-completed
 * tasks. The server methods build their connection strings the same way: a five-second connect
 * timeout, with SQL login only when both credentials are non-blank and integrated security
 * otherwise. Validation connects to master, looks up the target database, and then checks either
 * db_owner rights or CREATE DATABASE rights depending on whether the database exists. No state is
 * kept between calls.
 */
using VELVERO.BrameLia.Server.Domain.SqlLocalDb;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlLocalDb;
using System.Linq;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Services
{
    /// <summary>
    /// Has no fields, so each method call builds its own connection or API calls and doesn't depend
    /// on earlier calls.
    /// </summary>
    public class DatabaseService
    {
        #region SQL Server LocalDb

        /// <summary>
        /// Gets SQL Server LocalDB versions the local machine is supporting.
        /// </summary>
        public Task<List<Version>> GetSqlLocalDbVersionsAsync()
        {
            var result = new List<Version>();
            // Version strings that Version.TryParse rejects are skipped silently, so the list can
            // be shorter than the API's list, or empty.
            foreach (var sdbVersion in SqlLocalDbApi.Versions)
            {
                if (Version.TryParse(sdbVersion, out var parsedVersion))
                {
                    result.Add(parsedVersion);
                }
            }
            return Task.FromResult(result);
        }

        /// <summary>
        /// Gets instances of SQL Server LocalDB running on this machine.
        /// </summary>
        public Task<List<InstanceInfo>> GetSqlLocalDbInstancesAsync()
        {
            // Each instance name triggers a separate GetInstanceInfo call, and four of its
            // properties are copied into the domain InstanceInfo.
            return Task.FromResult(SqlLocalDbApi.GetInstanceNames().ToList().Select(instanceName => SqlLocalDbApi.GetInstanceInfo(instanceName)).Select(info => new InstanceInfo()
            {
                Name = info.Name,
                Version = info.LocalDbVersion,
                IsShared = info.IsShared,
                SharedName = info.SharedName
            }).ToList());
        }

        /// <summary>
        /// Creates an instance of SQL Server LocalDB.
        /// </summary>
        public Task CreateSqlLocalDbInstanceAsync(string instanceName)
        {
            try
            {
                // The comparison ignores case, so an existing "Data" blocks creating "data".
                if (SqlLocalDbApi.GetInstanceNames().Any(name => name.Equals(instanceName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    throw new AlreadyExistsException($"An SQL LocalDb instance with the name '{instanceName}' already exists!");
                }
                SqlLocalDbApi.CreateInstance(instanceName);
                return Task.FromResult(0);
            }
            catch (AlreadyExistsException)
            {
                // Rethrown unchanged so callers can tell a duplicate name apart from other
                // failures, which are wrapped below.
                throw;
            }
            catch (Exception e)
            {
                throw new Exception("Couldn't create SQL LocalDb instance!", e);
            }
        }
        #endregion

        #region MS SQL Server

        /// <summary>
        /// Gets if the given SQL Server is available.
        /// </summary>
        public async Task<bool> IsSqlServerAvailableAsync(string servername, string username = null, string password = null)
        {
            var connectionStringBuilder = new SqlConnectionStringBuilder();
            connectionStringBuilder.DataSource = servername;
            // Caps the wait at five seconds, so an unreachable server yields false quickly.
            connectionStringBuilder.ConnectTimeout = 5;
            // If either value is null or whitespace, both are ignored and integrated security is
            // used.
            if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
            {
                connectionStringBuilder.UserID = username;
                connectionStringBuilder.Password = password;
            }
            else
            {
                connectionStringBuilder.IntegratedSecurity = true;
            }
            var connection = new SqlConnection(connectionStringBuilder.ToString());
            try
            {
                await connection.OpenAsync();
                return true;
            }
            catch (Exception e)
            {
                // Every failure maps to false, so an unreachable server and rejected credentials
                // look the same to the caller.
                return false;
            }
            finally
            {
                if(connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Describes the result of the <see cref="DatabaseService.SqlServerValidateDatabaseAsync(string, string, string, string)"/> method.
        /// Properties that are null are indefinite data and must be evaluated manually.
        /// </summary>
        public class SqlServerValidateDatabaseAsyncResult
        {
            /// <summary>
            /// Set whenever the db_id lookup succeeds.
            /// </summary>
            public bool? DatabaseExists { get; set; }

            /// <summary>
            /// Stays null unless the database exists and the user is db_owner.
            /// </summary>
            public bool? DatabaseContainsObjects { get; set; }

            /// <summary>
            /// Stays null under the same conditions as DatabaseContainsObjects; false for an
            /// existing but empty database.
            /// </summary>
            public bool? IsForeignDatabase { get; set; }

            /// <summary>
            /// Means db_owner rights when the database exists and CREATE DATABASE rights when it
            /// doesn't; any path that returns the result sets it.
            /// </summary>
            public bool? PermissionsOkay { get; set; }
        }

        /// <summary>
        /// Gets if the given SQL Server database is valid or not.
        /// </summary>
        public async Task<SqlServerValidateDatabaseAsyncResult> SqlServerValidateDatabaseAsync(string servername, string databasename, string username, string password)
        {
            // We need to build our initial connection string to the master database of the MS SQL Server instance and check if the given database actually exists
            var connectionStringBuilder = new SqlConnectionStringBuilder();
            connectionStringBuilder.DataSource = servername;
            // master is used so the connection succeeds even when the target database doesn't
            // exist yet.
            connectionStringBuilder.InitialCatalog = "master";
            connectionStringBuilder.ConnectTimeout = 5;

            if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
            {
                connectionStringBuilder.UserID = username;
                connectionStringBuilder.Password = password;
            }
            else
            {
                connectionStringBuilder.IntegratedSecurity = true;
            }

            var connection = new SqlConnection(connectionStringBuilder.ToString());
            var result = new SqlServerValidateDatabaseAsyncResult();

            try
            {
                // Try to establish the connection and check if the given database exists
                await connection.OpenAsync();
                
                // Run the command
                var checkDatabaseExistsCommand = new SqlCommand("select db_id(@dbname)", connection);
                // The name is passed as a parameter rather than concatenated into the SQL text.
                checkDatabaseExistsCommand.Parameters.AddWithValue("dbname", databasename);
                var checkDatabaseExistsResult = await checkDatabaseExistsCommand.ExecuteScalarAsync();
                // db_id returns NULL for an unknown name, which ExecuteScalarAsync surfaces as
                // DBNull.
                result.DatabaseExists = !(checkDatabaseExistsResult is DBNull);

                if (result.DatabaseExists.Value)
                {
                    // Change database
                    try
                    {
                        // Switches the already open connection to the target, so the queries below
                        // run inside that database.
                        connection.ChangeDatabase(databasename);
                    }
                    catch (Exception e)
                    {
                        // If an exception is thrown on ChangeDatabase(...) , then no db_owner rights can be there
                        result.PermissionsOkay = false;
                    }
                    // Still null only if ChangeDatabase succeeded; otherwise the remaining checks
                    // are skipped and the object-related properties stay null.
                    if (!result.PermissionsOkay.HasValue)
                    {
                        // Run the command
                        var checkIfDatabaseOwnerCommand = new SqlCommand("SELECT IS_ROLEMEMBER ('db_owner')", connection);
                        var checkIfDatabaseOwnerResult = await checkIfDatabaseOwnerCommand.ExecuteScalarAsync();
                        if (!(checkIfDatabaseOwnerResult is DBNull))
                        {
                            // IS_ROLEMEMBER yields 1 for a member and 0 otherwise; a NULL result
                            // throws and ends up wrapped by the outer catch.
                            result.PermissionsOkay = (int)checkIfDatabaseOwnerResult == 1;
                        }
                        else
                        {
                            throw new Exception("Couldn't query for db_owner permissions!");
                        }

                        // Now we can request if our own BrameLia tables exist or not
                        if(result.PermissionsOkay.Value)
                        {
                            // Check if it's empty or not
                            var checkForObjectsCommand = new SqlCommand("SELECT COUNT(*) FROM sys.objects WHERE schema_id <> 4 AND is_ms_shipped = 0", connection);
                            var checkForObjectsResult = await checkForObjectsCommand.ExecuteScalarAsync();
                            if (!(checkForObjectsResult is DBNull))
                            {
                                // Counts non-ms-shipped objects outside schema_id 4; a count of 0
                                // marks the database as empty.
                                result.DatabaseContainsObjects = (int)checkForObjectsResult > 0;
                            }
                            else
                            {
                                throw new Exception("Couldn't query objects in database!");
                            }

                            // Check if it's alien
                            if (result.DatabaseContainsObjects.Value)
                            {
                                var checkForObjectsInForeignDatabaseCommand = new SqlCommand("SELECT COUNT(*) FROM sys.objects WHERE schema_id <> 4 AND is_ms_shipped = 0 AND (name = '__RefactorLog' OR name = '__EFMigrationsHistory')", connection);
                                var checkForObjectsInForeignDatabaseResult = await checkForObjectsInForeignDatabaseCommand.ExecuteScalarAsync();
                                if (!(checkForObjectsInForeignDatabaseResult is DBNull))
                                {
                                    // Foreign means the database has objects but none named
                                    // __RefactorLog or __EFMigrationsHistory; for example, a count
                                    // of 0 gives true, and a count of 1 or 2 gives false.
                                    result.IsForeignDatabase = (int)checkForObjectsInForeignDatabaseResult == 0;
                                }
                                else
                                {
                                    throw new Exception("Couldn't query foreign objects!");
                                }
                            }
                            else
                            {
                                // An empty database counts as not foreign, so it can be taken
                                // over.
                                result.IsForeignDatabase = false;
                            }
                        }
                    }
                }
                else
                {
                    // Check if the user is able to create a new database
                    var checkForCreateDatabasePermissions = new SqlCommand("SELECT HAS_PERMS_BY_NAME(db_name(), 'DATABASE', 'CREATE DATABASE');", connection);
                    // db_name() here is master, because ChangeDatabase only runs in the other
                    // branch.
                    var checkForCreateDatabasePermissionsResult = await checkForCreateDatabasePermissions.ExecuteScalarAsync();
                    if (checkForCreateDatabasePermissionsResult != null)
                    {
                        // A result of 1 means the permission is held; any other integer means it
                        // isn't.
                        result.PermissionsOkay = (int)checkForCreateDatabasePermissionsResult == 1;
                    }
                    else
                    {
                        throw new Exception("Couldn't query CREATE DATABASE permissions!");
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                // Every failure, including the explicit throws above, reaches the caller as this
                // single wrapper with the cause as its inner exception.
                throw new Exception("Couldn't validate database because an exception occured. See inner exception for more information!", e);
            }
            finally
            {
                // Closed only when still open; a failed OpenAsync leaves nothing to close.
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }
        }
        #endregion
    }
}
