/*
 * Wraps an existing command's SQL so that it runs with SQL Server's IDENTITY_INSERT switched on
 * for one table and switched off again afterwards. CommandText must be set before the call. Only
 * CommandText is rewritten, so command type, parameters and connection stay as they were.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;

namespace VELVERO.BrameLia.Common.Extensions
{
    /// <summary>
    /// Extensions for IDbCommand
    /// </summary>
    public static class DbCommandExtensions
    {
        /// <summary>
        /// Accepts dot-separated parts, each either bracketed text without "]" or a run of word
        /// characters, #, @ or $. For example dbo.Users, [dbo].[Order Items] and #tmp pass; spaces,
        /// quotes or semicolons outside brackets fail.
        /// </summary>
        private static readonly Regex TableNamePattern =
            new Regex(@"^(\[[^\]]+\]|[\w#@$]+)(\.(\[[^\]]+\]|[\w#@$]+))*$");

        /// <summary>
        /// Surrounds the Command with SET IDENTITY_INSERT $tableName ON and SET IDENTITY_INSERT $tableName OFF while preserving command type and parameters.
        /// A trailing ";"-Char in the CommandText will be removed.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="tableName"></param>
        public static void UseIdentityInsert(this IDbCommand command, string tableName)
        {
            if (string.IsNullOrWhiteSpace(command.CommandText))
            {
                throw new Exception("The CommandText-Property of the command must be set first.");
            }

            if (!string.IsNullOrEmpty(tableName) && !TableNamePattern.IsMatch(tableName))
            {
                throw new ArgumentException("The table name is not a valid identifier.", "tableName");
            }

            var originalSql = command.CommandText.Trim();
            // Example: "INSERT INTO dbo.Users ...;" becomes "SET IDENTITY_INSERT dbo.Users ON;
            // INSERT INTO dbo.Users ...; SET IDENTITY_INSERT dbo.Users OFF;". Only one trailing
            // semicolon is dropped, after trimming.
            if (originalSql.EndsWith(";"))
            {
                originalSql = originalSql.Substring(0, originalSql.Length - 1);
            }

            string newSql = "SET IDENTITY_INSERT " + tableName + " ON; " + originalSql + "; SET IDENTITY_INSERT " + tableName + " OFF;";
            command.CommandText = newSql;
        }
    }
}
