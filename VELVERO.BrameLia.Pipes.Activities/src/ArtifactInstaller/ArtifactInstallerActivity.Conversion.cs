/*
 * Turns a YAML scalar into a boxed value of the requested kind, parsing numbers and dates in the
 * invariant culture so the result does not depend on the machine's locale.
 */
namespace VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller
{
    using System;
    using System.Globalization;
    using YamlDotNet.RepresentationModel;

    public partial class ArtifactInstallerActivity
    {
        /// <summary>
        /// Reads a YAML scalar as the named type: string, int16, int32, int64, decimal, datetime or boolean.
        /// </summary>
        private static object convertYamlToTypedObject(YamlNode node, string type)
        {
            // A mapping or sequence node fails this cast with InvalidCastException.
            var value = ((YamlScalarNode) node).Value;
            // Lower-casing lets names such as "Int32" or "DATETIME" match.
            switch (type.ToLower())
            {
                case "string":
                    return value;
                case "int16":
                    return short.Parse(value, CultureInfo.InvariantCulture);
                case "int32":
                    return int.Parse(value, CultureInfo.InvariantCulture);
                case "int64":
                    return long.Parse(value, CultureInfo.InvariantCulture);
                case "decimal":
                    return decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);
                case "datetime":
                    // RoundtripKind keeps the kind given in the text, so a value ending in Z comes
                    // back as UTC.
                    return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case "boolean":
                    return bool.Parse(value);
                default:
                    throw new Exception("The type '" + type + "' is no valid value type!");
            }
        }
    }
}
