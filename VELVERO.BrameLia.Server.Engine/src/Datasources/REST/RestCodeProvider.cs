using System;
using System.Globalization;
using System.Linq;

namespace VELVERO.BrameLia.Server.Engine.Datasources.REST
{
    /// <summary>
    /// A class that is typically used when inheriting from the ProbeMerger-class. <br />
    /// It's used to generate database-specific code.
    /// </summary>
    /// <seealso cref="VELVERO.BrameLia.Server.Engine.Datasources.ICodeProvider" />
    public class RestCodeProvider : ICodeProvider
    {
        /// <summary>
        /// Formats the string-value for use in an csv-file or on the console.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// The string for csv or console.
        /// </returns>
        public String FormatString(String value)
        {
            return value ?? "";
        }

        /// <summary>
        /// Formats the datetime-value for use in an csv-file or on the console.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// The string for csv or console.
        /// </returns>
        public String FormatDateTime(DateTime value)
        {
            return value.ToString("yyyyMMdd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats the date-value for use in an csv-file or on the console.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// The string for csv or console.
        /// </returns>
        public String FormatDate(DateTime value)
        {
            return value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats the name of a database-object.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// The string for csv or console.
        /// </returns>
        public String FormatObjectName(String value)
        {
            throw new NotImplementedException();
        }
    }
}
