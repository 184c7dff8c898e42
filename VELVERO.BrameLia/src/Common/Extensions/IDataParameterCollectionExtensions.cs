/*
 * Two shortcuts for adding a parameter to a collection. Each one creates the parameter through the
 * given command, so it is of that command's provider type, then sets the name and value, adds it
 * to the collection and returns it for further setup such as DbType or Direction. They differ only
 * in how a null value is stored.
 */
using System.Data;

namespace VELVERO.BrameLia.Common.Extensions
{
    /// <summary>
    /// Commonly used extensions for a IDataParameterCollection
    /// </summary>
    public static class IDataParameterCollectionExtensions
    {
        /// <summary>
        /// Creates a parameter and adds it to the collection
        /// </summary>
        /// <param name="coll">The IDataParameterCollection in use</param>
        /// <param name="dbCommand">The IDbCommand with active connection</param>
        /// <param name="name">The parameter name</param>
        /// <param name="value">The parameter value</param>
        /// <returns>The added parameter</returns>
        public static IDbDataParameter AddWithValue(this IDataParameterCollection coll, IDbCommand dbCommand, string name, object value)
        {
            // The command only supplies CreateParameter; coll is the collection that receives the
            // parameter, normally dbCommand.Parameters.
            IDbDataParameter param = dbCommand.CreateParameter();
            param.ParameterName = name;
            // The value is stored exactly as given, including null. DbType is not set, so the
            // parameter type is left to the provider.
            param.Value = value;
            coll.Add(param);

            return param;
        }

        /// <summary>
        /// Creates a parameter using DBNull.Value if value is null and adds it to the collection
        /// </summary>
        /// <param name="coll">The IDataParameterCollection in use</param>
        /// <param name="dbCommand">The IDbCommand with active connection</param>
        /// <param name="name">The parameter name</param>
        /// <param name="value">The parameter value</param>
        /// <returns>The added parameter</returns>
        public static IDbDataParameter AddWithValueNullable(this IDataParameterCollection coll, IDbCommand dbCommand, string name, object value)
        {
            IDbDataParameter param = dbCommand.CreateParameter();
            param.ParameterName = name;
            // Example: a null middle name becomes DBNull.Value, which providers send as SQL NULL;
            // a non-null value is stored unchanged.
            param.Value = value ?? System.DBNull.Value;
            coll.Add(param);

            return param;
        }
    }
}
