/*
 * Keeps a workspace in one SQLite connection, either in memory or in a file. It holds user tables
 * plus two bookkeeping tables, MetaTables and MetaColumns, which record each table's columns and
 * CLR types. Creating, copying and deleting a table change the data table and its metadata inside
 * one transaction. Rows arrive in batches: BeginAddRows (or the first AddRowAsync) opens a
 * transaction kept in addRowsTransaction, AddRowAsync binds values to the table's cached
 * InsertSql, EndAddRows counts and commits, and CancelAddRows rolls back. Queries are rewritten so
 * their FROM clauses point at the named table, optionally capped with a LIMIT.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Configuration;
using Serilog;
using VELVERO.BrameLia.Server.Engine.Workspaces.Metadata;
using VELVERO.BrameLia.Common;

namespace VELVERO.BrameLia.Server.Engine.Workspaces
{
    public class SQLiteWorkspace : IWorkspace
    {
        private readonly ILifetimeScope lifetimeScope;
        private readonly ILogger logger;
        private readonly IConfigurationRoot configuration;
        /// <summary>
        /// The single connection used by every method for both data and metadata statements. It is
        /// opened by the constructor.
        /// </summary>
        private SQLiteConnection connection;
        /// <summary>
        /// The open batch transaction, held from BeginAddRows until EndAddRows or CancelAddRows. It
        /// is null when no batch is running, which is what the guards in the batch and delete
        /// methods test.
        /// </summary>
        private SQLiteTransaction addRowsTransaction;

        public SQLiteWorkspace(ILifetimeScope lifetimeScope, ILogger logger, IConfigurationRoot configuration, WorkspaceMode mode)
        {
            this.lifetimeScope = lifetimeScope;
            this.logger = logger;
            this.configuration = configuration;
            this.Mode = mode;

            // Both steps are waited on synchronously, so the connection is open and the metadata
            // tables exist before the constructor returns. The order matters because the metadata
            // setup runs on that connection.
            this.setupConnectionAsync().Wait();
            this.setupMetadataTableAsync().Wait();
        }

        /// <summary>
        /// Fixed at construction; setupConnectionAsync uses it to decide whether the data lives in
        /// memory or in a file.
        /// </summary>
        public WorkspaceMode Mode { get; private set; }

        private async Task setupConnectionAsync()
        {
            string uri = null;
            // Transient uses an in-memory database whose content lives only as long as this
            // connection. Permanent uses a file named workspace.sqlite in the configured
            // directory, passed to FullUri as an absolute file URI.
            switch (this.Mode)
            {
                case WorkspaceMode.Transient:
                    uri = "file::memory:";
                    break;
                case WorkspaceMode.Permanent:
                    string workspaceDirectory = this.getWorkspaceDirectory();
                    uri = new Uri(Path.Combine(workspaceDirectory, "workspace.sqlite")).AbsoluteUri;
                    break;
            }
            
            SQLiteConnectionStringBuilder connectionStringBuilder = new SQLiteConnectionStringBuilder() { FullUri = uri };
            this.connection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
            await this.connection.OpenAsync();
        }

        private string getWorkspaceDirectory()
        {
            // Reads Workspace:Directory from configuration and falls back to the system temp
            // folder when the value is empty or missing. A trailing separator is appended and the
            // directory is created if absent, so a file name can be combined onto it directly.
            string directory = configuration["Workspace:Directory"];

            if (String.IsNullOrWhiteSpace(directory))
                directory = Path.GetTempPath();

            if (!directory.EndsWith(Path.DirectorySeparatorChar))
                directory += Path.DirectorySeparatorChar;

            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            return directory;
        }

        /// <summary>
        /// Creates the data table and records its metadata, returning a table object whose
        /// InsertSql is ready for AddRowAsync. Any failure is logged and rethrown, wrapped with the
        /// table name.
        /// </summary>
        public async Task<WorkspaceTable> CreateTableAsync(string name, List<WorkspaceTableColumn> columns)
        {
            this.logger.Debug("Creating workspace-table '{WorkspaceTableName}'.", name);
            try
            {
                // Table creation and its metadata rows share one transaction. If anything throws
                // before Commit, disposing the transaction rolls both back, so this method leaves
                // neither the table nor its metadata behind on failure.
                using (SQLiteTransaction transaction = this.connection.BeginTransaction())
                {
                    StringBuilder sqlBuilder = new StringBuilder();
                    // For name Sales with columns Id (Int64) and Amount (Decimal) this builds
                    // CREATE TABLE "Sales" ("Id" INTEGER,"Amount" NUMERIC). NativeDataType throws
                    // for unmapped CLR types, and that exception lands in the catch below.
                    sqlBuilder.Append("CREATE TABLE " + quoteIdentifier(name) + " (");
                    int counter = 0;
                    foreach (var column in columns)
                    {
                        if (counter > 0)
                            sqlBuilder.Append(",");
                        sqlBuilder.Append(quoteIdentifier(column.Name) + " " + column.NativeDataType);
                        counter++;
                    }
                    sqlBuilder.Append(")");

                    DbCommand createCommand = this.connection.CreateCommand();
                    createCommand.CommandText = sqlBuilder.ToString();
                    await createCommand.ExecuteNonQueryAsync();

                    // RowsCount keeps its default of 0 for a new table. Columns is the caller's
                    // list object itself, so later changes to that list show up here.
                    WorkspaceTable workspaceTable = new WorkspaceTable()
                    {
                        Name = name,
                        Columns = columns,
                        CreatedAt = DateTime.UtcNow
                    };

                    // InsertSql is cached on the table object so that AddRowAsync can reuse it for
                    // every row.
                    string insertSql = this.buildSqlInsert(workspaceTable);
                    workspaceTable.InsertSql = insertSql;

                    await this.storeTableMetadataAsync(workspaceTable);

                    transaction.Commit();

                    return workspaceTable;
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, "Cannot build table '{TableName}' because an exception occured!", name);
                throw new Exception("Cannot build table " + name + " because an exception occured!", ex);
            }
        }

        /// <summary>
        /// Wraps an identifier in double quotes and doubles any embedded quote, so my"tab becomes
        /// "my""tab". This lets names containing spaces or keywords appear in DDL and queries.
        /// </summary>
        private static string quoteIdentifier(string identifier)
        {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }

        private string buildSqlInsert(WorkspaceTable workspaceTable)
        {
            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.Append("INSERT INTO " + quoteIdentifier(workspaceTable.Name) + " (");
            int counter = 0;
            foreach (var column in workspaceTable.Columns)
            {
                if (counter > 0)
                    sqlBuilder.Append(",");
                sqlBuilder.Append(quoteIdentifier(column.Name));
                counter++;
            }
            sqlBuilder.Append(") VALUES (");
            for (int i = 0; i < workspaceTable.Columns.Count; i++)
            {
                if (i > 0)
                    sqlBuilder.Append(",");

                sqlBuilder.Append($"@p{i}");
            }
            sqlBuilder.Append(")");

            return sqlBuilder.ToString();
        }

        public async Task DeleteTableAsync(WorkspaceTable workspaceTable)
        {
            // Refuses to run while a row batch is open on this connection.
            if (this.addRowsTransaction != null)
                throw new Exception("Cannot execute DeleteTableAsync() when a transaction is running!");

            this.logger.Debug("Deleting workspace-table '{WorkspaceTableName}'.", workspaceTable.Name);

            // The drop and the metadata removal commit together. IF EXISTS lets the metadata of a
            // table that is already missing still be cleared.
            using (SQLiteTransaction transaction = this.connection.BeginTransaction())
            {
                DbCommand dropCommand = this.connection.CreateCommand();
                dropCommand.CommandText = "DROP TABLE IF EXISTS " + quoteIdentifier(workspaceTable.Name);
                await dropCommand.ExecuteNonQueryAsync();

                await this.removeTableMetadataAsync(workspaceTable);

                transaction.Commit();
            }
        }

        public Task BeginAddRows(WorkspaceTable workspaceTable)
        {
            // Only one batch can be open per workspace at a time.
            if (this.addRowsTransaction != null)
                throw new Exception("End adding rows by calling EndAddRows() first, before calling BeginAddRows() again!");

            this.logger.Debug("Adding rows to workspace-table '{WorkspaceTableName}'.", workspaceTable.Name);
            // Inserts made through AddRowAsync run inside this transaction until EndAddRows or
            // CancelAddRows. The method does no asynchronous work and returns a completed task.
            this.addRowsTransaction = this.connection.BeginTransaction();
            return Task.FromResult(0);
        }

        public async Task EndAddRows(WorkspaceTable workspaceTable)
        {
            if (this.addRowsTransaction == null)
                throw new Exception("Start adding rows by calling BeginAddRows() first before calling EndAddRows()!");

            // The count runs before Commit on the same connection, so it sees the batch's inserts.
            // RowsCount becomes the table's total row count, not just this batch: 10 existing rows
            // plus 5 added gives 15.
            DbCommand countCommand = this.connection.CreateCommand();
            countCommand.CommandText = "SELECT COUNT(*) FROM " + quoteIdentifier(workspaceTable.Name);
            var obj = await countCommand.ExecuteScalarAsync();
            workspaceTable.RowsCount = Convert.ToInt64(obj);

            // Commit, dispose and reset to null happen in this order, so that a new batch can
            // start afterwards.
            this.addRowsTransaction.Commit();
            this.addRowsTransaction.Dispose();
            this.addRowsTransaction = null;

            this.logger.Debug("Finished adding {RowsCount} rows to workspace-table '{WorkspaceTableName}'.", workspaceTable.RowsCount, workspaceTable.Name);
        }

        public Task CancelAddRows(WorkspaceTable workspaceTable)
        {
            if (this.addRowsTransaction == null)
                throw new Exception("Start adding rows by calling BeginAddRows() first before calling CancelAddRows()!");

            // Undoes every insert made since the batch began. The table object's RowsCount is left
            // unchanged.
            this.addRowsTransaction.Rollback();
            this.addRowsTransaction.Dispose();
            this.addRowsTransaction = null;

            this.logger.Debug("Cancelled adding rows to workspace-table '{WorkspaceTableName}'.", workspaceTable.Name);
            return Task.FromResult(0);
        }

        public async Task AddRowAsync(WorkspaceTable workspaceTable, List<object> values)
        {
            // Values are matched to columns by position, so the list needs exactly one value per
            // column, in Columns order.
            if (values.Count != workspaceTable.Columns.Count)
                throw new Exception("There must be exactly the same amount of values as the table has columns!");

            SQLiteCommand commandInsert = this.connection.CreateCommand();
            commandInsert.CommandText = workspaceTable.InsertSql;
            for (int i = 0; i < values.Count; i++)
            {
                string parameter = $"@p{i}";
                // Binds values[i] to @p{i} of the cached InsertSql. AddWithValue infers each
                // parameter's type from the value itself.
                commandInsert.Parameters.AddWithValue(parameter, values[i]);
            }

            // If no batch is open, one is started on demand, so callers may skip BeginAddRows but
            // must still call EndAddRows to commit.
            await this.ensureAddRowsTransactionHasStarted(workspaceTable);
            await commandInsert.ExecuteNonQueryAsync();
        }

        private async Task ensureAddRowsTransactionHasStarted(WorkspaceTable workspaceTable)
        {
            if (this.addRowsTransaction == null)
            {
                await this.BeginAddRows(workspaceTable);
            }
        }

        /// <summary>
        /// Runs a caller-supplied query against the given table after prepareQuery rewrites its
        /// FROM clauses and adds any row limit. The whole result is loaded into a DataTable.
        /// </summary>
        public Task<DataTable> QueryTableAsync(WorkspaceTable workspaceTable, string query, int? maxRows)
        {
            this.logger.Debug("Querying workspace-table '{WorkspaceTableName}' using query '{Query}'.", workspaceTable.Name, query);
            try
            {
                string preparedQuery = prepareQuery(workspaceTable, query, maxRows);

                SQLiteCommand command = this.connection.CreateCommand();
                command.CommandText = preparedQuery;
                DataTable resultTable = new DataTable();
                SQLiteDataAdapter adapter = new SQLiteDataAdapter(command);
                // Fill executes synchronously, and the result is returned as an already completed
                // task.
                adapter.Fill(resultTable);

                this.logger.Verbose("Returning {RowsCount} rows from workspace-table '{WorkspaceTableName}' using query '{Query}'.", resultTable.Rows.Count, workspaceTable.Name, query);
                return Task.FromResult(resultTable);
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, "An exception occured when querying the workspace-table '{WorkspaceTableName}' using query '{Query}'.", workspaceTable.Name, query);
                throw new Exception("An exception occured when querying the workspace-table '" + workspaceTable.Name + "' using query '" + query + "'!", ex);
            }
        }

        private static string prepareQuery(WorkspaceTable workspaceTable, string query, int? maxRows)
        {
            string preparedQuery = query;

            // remove all linebreaks
            preparedQuery = preparedQuery.Replace("\r\n", " ");
            preparedQuery = preparedQuery.Replace("\r", " ");
            preparedQuery = preparedQuery.Replace("\n", " ");

            // Matches each FROM followed by a bracketed name or a run of word characters, then
            // whitespace or the end of the text. Every match, including a FROM inside a subquery,
            // is replaced with the quoted workspace table name. For table Sales, SELECT * FROM
            // [anything] becomes SELECT * FROM "Sales".
            System.Text.RegularExpressions.Regex fromClauseRegex = new Regex(@"(?<FromClause>\bFROM\s*\[.*\]|\bFROM\s*(?:\d*|\w*))(?:\s|$)", RegexOptions.IgnoreCase);
            string fromClause = "FROM " + quoteIdentifier(workspaceTable.Name);
            preparedQuery = fromClauseRegex.Replace(preparedQuery, m => fromClause);

            // The limit wrapper is added after the FROM rewrite so that its own FROM sysLimit
            // stays intact. With maxRows 100 this gives WITH sysLimit AS (<query>) SELECT * FROM
            // sysLimit LIMIT 100; null means no limit.
            if (maxRows.HasValue)
            {
                preparedQuery = $"WITH sysLimit AS ({preparedQuery}) SELECT * FROM sysLimit LIMIT {maxRows.Value}";
            }

            return preparedQuery;
        }

        /// <summary>
        /// Creates a filtered or projected copy of a table as a new table using CREATE TABLE AS. It
        /// then builds the copy's metadata from the source's stored columns rather than from the
        /// new table's declared types.
        /// </summary>
        public async Task<WorkspaceTable> CopyTableAsync(WorkspaceTable sourceWorkspaceTable, string targetTableName, string filterQuery, int? maxRows)
        {
            this.logger.Debug("Copying workspace-table '{WorkspaceTableName}' to new workspace-table '{TargetWorkspaceTableName}' using query '{Query}'.", sourceWorkspaceTable.Name, targetTableName, filterQuery);
            try
            {
                // The CREATE TABLE AS, the metadata lookups and the metadata insert share one
                // transaction, which commits only after the stored metadata has been read back.
                using (SQLiteTransaction transaction = this.connection.BeginTransaction())
                {
                    string sqlQuery = prepareQuery(sourceWorkspaceTable, filterQuery, maxRows);
                    // For target Top, filter SELECT * FROM x and source Sales, this runs CREATE
                    // TABLE "Top" AS SELECT * FROM "Sales".
                    sqlQuery = "CREATE TABLE " + quoteIdentifier(targetTableName) + " AS " + sqlQuery;

                    DbCommand createCommand = this.connection.CreateCommand();
                    createCommand.CommandText = sqlQuery;
                    await createCommand.ExecuteNonQueryAsync();

                    // REFRESH metadata in case the table alrady existed!
                    sourceWorkspaceTable = await this.getTableMetadataAsync(sourceWorkspaceTable.Name);

                    // read the metadata from table after CTAS - since it the CTAS-query doesn't preserve the datatypes defined at table creation!
                    var targetColumnsDbMetadata = await this.getMetadataFromDbAsync(targetTableName);

                    // only interested in the metadata of the columns in the source table that do exist in the target table (in case of projections)
                    List<WorkspaceTableColumn> targetColumns = sourceWorkspaceTable.Columns.Where(c => targetColumnsDbMetadata.Any(m => m.Item1.Equals(c.Name))).ToList();

                    // Column names are matched by case-sensitive string equality. The kept columns
                    // retain the source's order and CLR types.
                    WorkspaceTable targetWorkspaceTableMetadata = new WorkspaceTable()
                    {
                        Name = targetTableName,
                        Columns = targetColumns,
                        CreatedAt = DateTime.UtcNow
                    };

                    string insertSql = this.buildSqlInsert(targetWorkspaceTableMetadata);
                    targetWorkspaceTableMetadata.InsertSql = insertSql;

                    // Metadata is stored first so that getTableMetadataAsync can find it. The
                    // re-read then supplies RowsCount from COUNT(*) and the columns in stored
                    // position order.
                    await this.storeTableMetadataAsync(targetWorkspaceTableMetadata);

                    targetWorkspaceTableMetadata = await this.getTableMetadataAsync(targetTableName);

                    transaction.Commit();
                    this.logger.Verbose("Workspace-table '{WorkspaceTableName}' successfully copied to new workspace-table '{TargetWorkspaceTableName}' using query '{Query}'.", sourceWorkspaceTable.Name, targetTableName, filterQuery);
                    return targetWorkspaceTableMetadata;
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, "An exception occured while copying workspace-table '{WorkspaceTableName}' to new workspace-table '{TargetWorkspaceTableName}' using query '{Query}'.", sourceWorkspaceTable.Name, targetTableName, filterQuery);
                throw new Exception("An exception occured while copying workspace-table '" + sourceWorkspaceTable.Name + "' to new workspace-table '" + targetTableName + "' using query '" + filterQuery + "'.", ex);
            }
        }

        /// <summary>
        /// Creates the metadata-tables if they don't exist within the database.
        /// </summary>
        private async Task setupMetadataTableAsync()
        {
            try
            {
                // IF NOT EXISTS keeps existing metadata when a Permanent workspace file is
                // reopened. MetaColumns rows are linked to MetaTables rows through tbl_name.
                using (SQLiteTransaction transaction = this.connection.BeginTransaction())
                {
                    const string createSysTablesSql = @"CREATE TABLE IF NOT EXISTS MetaTables (name TEXT, createdAt DATETIME)";

                    DbCommand createSysTablesCommand = this.connection.CreateCommand();
                    createSysTablesCommand.CommandText = createSysTablesSql;
                    await createSysTablesCommand.ExecuteNonQueryAsync();

                    const string createSysColumnsSql = @"CREATE TABLE IF NOT EXISTS MetaColumns (name TEXT, tbl_name TEXT, position INT, clr_type TEXT, db_type TEXT)";

                    DbCommand createSysColumnsCommand = this.connection.CreateCommand();
                    createSysColumnsCommand.CommandText = createSysColumnsSql;
                    await createSysColumnsCommand.ExecuteNonQueryAsync();

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, "Couldn't build metadata-tables of the workspace because an exception occured!");
                throw new Exception("Couldn't build metadata-tables of the workspace because an exception occured!", ex);
            }
        }

        /// <summary>
        /// Stores the metadata of a workspace-table including the columns.
        /// </summary>
        private async Task storeTableMetadataAsync(WorkspaceTable workspaceTable)
        {
            // Opens no transaction of its own. Both callers run it inside theirs, so a failure
            // here also rolls back their table change.
            try
            {
                // insert a new row in the MetaTables table
                const string insertSysTableSql = "INSERT INTO MetaTables (name, createdAt) VALUES (@name, @createdAt)";
                SQLiteCommand insertSysTableCommand = this.connection.CreateCommand();
                insertSysTableCommand.CommandText = insertSysTableSql;
                insertSysTableCommand.Parameters.AddWithValue("@name", workspaceTable.Name);
                insertSysTableCommand.Parameters.AddWithValue("@createdAt", workspaceTable.CreatedAt);
                await insertSysTableCommand.ExecuteNonQueryAsync();

                for (int colIndex = 0; colIndex < workspaceTable.Columns.Count; colIndex++)
                {
                    // insert a new row in the MetaColumns table for each defined column
                    var column = workspaceTable.Columns[colIndex];

                    const string insertSysColumnSql = "INSERT INTO MetaColumns (name, tbl_name, position, clr_type, db_type) VALUES (@name, @tbl_name, @position, @clr_type, @db_type)";
                    SQLiteCommand insertSysColumnCommand = this.connection.CreateCommand();
                    insertSysColumnCommand.CommandText = insertSysColumnSql;
                    insertSysColumnCommand.Parameters.AddWithValue("@name", column.Name);
                    insertSysColumnCommand.Parameters.AddWithValue("@tbl_name", workspaceTable.Name);
                    // position is the column's index in Columns, which getTableMetadataAsync uses
                    // in ORDER BY to restore the order. clr_type holds the full type name, such as
                    // System.Int64, which is turned back into a Type on read.
                    insertSysColumnCommand.Parameters.AddWithValue("@position", colIndex);
                    insertSysColumnCommand.Parameters.AddWithValue("@clr_type", column.DataType.FullName);
                    insertSysColumnCommand.Parameters.AddWithValue("@db_type", column.NativeDataType);
                    await insertSysColumnCommand.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, "Couldn't store metadata of table '{WorkspaceTable}' because an exception occured!", workspaceTable.Name);
                throw new Exception("Couldn't store metadata of table '" + workspaceTable.Name + "' because an exception occured!", ex);
            }
        }

        /// <summary>
        /// Removes the metadata of a workspace-table including the columns.
        /// </summary>
        private async Task removeTableMetadataAsync(WorkspaceTable workspaceTable)
        {
            try
            {
                // Column rows are deleted before the table row. Both deletes key only on the table
                // name, so every metadata row with that name is removed.
                const string deleteMetaColumnsSql = "DELETE FROM MetaColumns WHERE tbl_name=@table";
                SQLiteCommand deleteSysColumnsCommand = this.connection.CreateCommand();
                deleteSysColumnsCommand.CommandText = deleteMetaColumnsSql;
                deleteSysColumnsCommand.Parameters.AddWithValue("@table", workspaceTable.Name);
                await deleteSysColumnsCommand.ExecuteNonQueryAsync();

                const string deleteSysTableSql = "DELETE FROM MetaTables WHERE name=@name";
                SQLiteCommand deleteSysTableCommand = this.connection.CreateCommand();
                deleteSysTableCommand.CommandText = deleteSysTableSql;
                deleteSysTableCommand.Parameters.AddWithValue("@name", workspaceTable.Name);
                await deleteSysTableCommand.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, "Couldn't delete metadata of table '{WorkspaceTable}' because an exception occured!", workspaceTable.Name);
                throw new Exception("Couldn't delete metadata of table '" + workspaceTable.Name + "' because an exception occured!", ex);
            }
        }

        /// <summary>
        /// Retrieves the metadata of a workspace-table including the columns.
        /// </summary>
        private async Task<WorkspaceTable> getTableMetadataAsync(string tablename)
        {
            try
            {
                const string selectTablesSql = "SELECT name, createdAt FROM MetaTables WHERE name=@name";
                SQLiteCommand selectTableCommand = this.connection.CreateCommand();
                selectTableCommand.CommandText = selectTablesSql;
                selectTableCommand.Parameters.AddWithValue("@name", tablename);
                DbDataReader readerTable = await selectTableCommand.ExecuteReaderAsync();
                // A missing MetaTables row is raised as an error, which the catch below wraps
                // again.
                if (!await readerTable.ReadAsync())
                {
                    readerTable.Close();
                    throw new Exception("The workspace-table '" + tablename + "' couldn't be found in the metadata!");
                }

                DateTime createdAt = readerTable.GetDateTime(1);
                readerTable.Close();

                const string selectColumnsSql = "SELECT name, position, clr_type, db_type FROM MetaColumns WHERE tbl_name=@tbl_name ORDER BY position";
                SQLiteCommand selectColumnsCommand = this.connection.CreateCommand();
                selectColumnsCommand.CommandText = selectColumnsSql;
                selectColumnsCommand.Parameters.AddWithValue("@tbl_name", tablename);
                DbDataReader readerColumns = await selectColumnsCommand.ExecuteReaderAsync();
                List<WorkspaceTableColumn> columns = new List<WorkspaceTableColumn>();
                while (await readerColumns.ReadAsync())
                {
                    string name = readerColumns.GetString(0);
                    readerColumns.GetInt32(1);
                    string clrtypename = readerColumns.GetString(2);
                    readerColumns.GetString(3);

                    // The CLR type is rebuilt solely from the stored full type name.
                    Type clrtype = Common.TypeExtensions.FindType(clrtypename);

                    WorkspaceTableColumn column = new WorkspaceTableColumn()
                    {
                        Name = name,
                        DataType = clrtype
                    };
                    columns.Add(column);
                }
                readerColumns.Close();

                DbCommand countCommand = this.connection.CreateCommand();
                countCommand.CommandText = "SELECT COUNT(*) FROM " + quoteIdentifier(tablename);
                // The row count is taken live from the data table, not from stored metadata.
                var rowCount = Convert.ToInt64(await countCommand.ExecuteScalarAsync());

                var workspaceTable = new WorkspaceTable()
                {
                    Name = tablename,
                    Columns = columns,
                    RowsCount = rowCount,
                    CreatedAt = createdAt
                };

                // InsertSql is rebuilt from the columns read back, because it is not kept in the
                // metadata tables.
                string insertSql = this.buildSqlInsert(workspaceTable);
                workspaceTable.InsertSql = insertSql;

                return workspaceTable;
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, "An exception occured while reading metadata of workspace-table '{WorkspaceTableName}'!", tablename);
                throw new Exception("An exception occured while reading metadata of workspace-table '" + tablename + "'!", ex);
            }
        }

        /// <summary>
        /// Parses a table's CREATE statement from sqlite_master into (column name, declared type)
        /// pairs. CopyTableAsync uses it to learn which columns a CREATE TABLE AS produced.
        /// </summary>
        private Task<List<(string, string)>> getMetadataFromDbAsync(string tablename)
        {
            try
            {
                // read table definition from SQLITE_MASTER
                var selectCommandSql = $@"SELECT * FROM sqlite_master WHERE name=@tableName";

                SQLiteCommand selectCommand = this.connection.CreateCommand();
                selectCommand.CommandText = selectCommandSql;
                selectCommand.Parameters.AddWithValue("@tableName", tablename);

                DataTable dataTable = new DataTable();
                SQLiteDataAdapter dataAdapter = new SQLiteDataAdapter(selectCommand);
                dataAdapter.Fill(dataTable);

                // Rows[0] throws when sqlite_master has no entry for the name, and the catch below
                // wraps that error. Line breaks and double spaces are flattened before parsing.
                string sql = dataTable.Rows[0]["sql"].ToString();
                sql = sql.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ").Replace("  ", " ").Trim();
                // The column list is the text between the first "(" and the next ")", split on
                // commas. In each piece, the first word is the name and the second word, if any,
                // is the type. CREATE TABLE t(a INT, b) yields (a, INT) and (b, empty).
                string definitionSql = sql.Substring(sql.IndexOf("(") + 1);
                definitionSql = definitionSql.Substring(0, definitionSql.IndexOf(")"));
                return Task.FromResult(definitionSql
                                            .Split(',')
                                            .Select(tkn => tkn.Trim())
                                            .Where(tkn => !String.IsNullOrWhiteSpace(tkn))
                                            .Select(tkn =>
                                            {
                                                var attributes = tkn.Split(' ').Select(s => s.Trim()).Where(s => !String.IsNullOrWhiteSpace(s)).ToList();
                                                return (attributes[0], attributes.Count > 1 ? attributes[1] : String.Empty);
                                            })
                                            .ToList());
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, "An exception occured while reading metadata of the workspace-table '{WorkspaceTableName}' from the underlying database!", tablename);
                throw new Exception("An exception occured while reading metadata of the workspace-table '" + tablename + "' from the underlying database!", ex);
            }
        }
    }
}
