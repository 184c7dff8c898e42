using System;
using System.Globalization;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Dataverse
{
    /// <summary>
    /// A class that is typically used when inheriting from the ProbeMerger-class. <br />
    /// It's used to generate literals for OData (v4) query-options like $filter within a request-URL.
    /// </summary>
    /// <seealso cref="VELVERO.BrameLia.Server.Engine.Datasources.ICodeProvider" />
    public class ODataCodeProvider : ICodeProvider
    {
        /// <summary>
        /// Formats the string-value as an OData string-literal: enclosed in single quotes, single quotes doubled, 
        /// the content escaped for use in a URL.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// The OData string-literal.
        /// </returns>
        public String FormatString(String value)
        {
            return "'" + Uri.EscapeDataString((value ?? String.Empty).Replace("'", "''")) + "'";
        }

        /// <summary>
        /// Formats the datetime-value as an OData DateTimeOffset-literal (UTC).
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// The OData DateTimeOffset-literal.
        /// </returns>
        public String FormatDateTime(DateTime value)
        {
            if (value.Kind == DateTimeKind.Local)
            {
                value = value.ToUniversalTime();
            }
            return value.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats the date-value as an OData Date-literal. The time is ignored.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// The OData Date-literal.
        /// </returns>
        public String FormatDate(DateTime value)
        {
            return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats the name of an OData-object (entity-set or property). OData-identifiers are used as they are.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// The name for the OData-query.
        /// </returns>
        public String FormatObjectName(String value)
        {
            return value;
        }
    }
}
