/*
 * Stand-in for ERPConnect (commercial SAP connector, not served by the registry here): only the members that
 * the SAP query engine and the engine's Startup call. It is a plain stand-in SAP system that lives in a folder
 * of this machine.
 *
 * Connection string: space separated KEY=VALUE pairs (as SapDatasourceHelper reads them), e.g.
 *     ASHOST=/data/sap CLIENT=800 USER=TESTER PASSWD=secret LANG=EN
 * ASHOST names the folder that stands in for the SAP system (no spaces in the path); the other keys are
 * accepted and not used. Opening a connection whose folder does not exist fails like a connection failure.
 *
 * Folder layout (names are found ignoring case):
 *     <ASHOST>/<WorkSpace>/                      StandardArea or GlobalArea (the WorkSpace value)
 *     <ASHOST>/<WorkSpace>/<usergroup>/          one folder per user group
 *         description.txt                        optional: first line = description of the user group
 *         <query>.csv                            one file per query: header row = field names, then the rows
 *                                                (comma separated, "quoted" fields may hold commas, "" and line breaks)
 *         <query>.json                           optional: the query's description, field descriptions,
 *                                                selection parameters and variants:
 *     {
 *       "description": "Materials",
 *       "fields": { "MATNR": "Material number" },
 *       "selectionParameters": [ { "name": "SP$00001", "fieldName": "MATNR", "description": "Material", "obligatory": true } ],
 *       "variants": [ { "name": "ONLY_A", "description": "Material A",
 *                       "ranges": [ { "parameter": "SP$00001", "sign": "Including", "option": "EqualTo", "low": "A", "high": null } ] } ]
 *     }
 * Without selectionParameters every field is a selection parameter of its own name (not obligatory).
 * A column whose values are all whole numbers (no leading zero) is Int64, all numbers Decimal, else String;
 * empty cells of number columns are DBNull. Ranges compare numbers by value and strings ordinally;
 * ContainsPattern/NotContainsPattern take '*' (any characters) and '+' (one character).
 * A row is returned when, for every parameter with ranges, one including range matches (or there is none)
 * and no excluding range matches. MaxRows above 0 limits the rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ERPConnect.Queries;

namespace ERPConnect
{
    /// <summary>
    /// Imitates the SAP query connector by reading files on disk instead of calling an SAP server.
    /// The R3Connection constructor splits the connection string on whitespace into KEY=VALUE
    /// settings, keyed ignoring case. Open checks that the ASHOST folder exists. CreateQuery and
    /// every QueryHelper search reach that folder through GetWorkSpaceFolder, which throws until
    /// Open has succeeded. FindEntry prefers an exact name match and falls back to one that ignores
    /// case. Query reads the CSV header and the optional JSON file next to it to build its fields
    /// and selection parameters. Execute reads the CSV again on each call, adds the variant's
    /// ranges to a per-call copy of each parameter's ranges, types the columns, filters the rows,
    /// and sets Result, which stays null until Execute has run.
    /// </summary>
    public static class LIC
    {
        /// <summary>
        /// Accepts the licence key of the connector; the stand-in has nothing to unlock.
        /// </summary>
        public static void SetLic(string licenseKey)
        {
        }
    }

    public class R3Connection
    {
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private string systemFolder;

        public R3Connection(string connectionString)
        {
            foreach (var keyValue in (connectionString ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = keyValue.IndexOf('=');
                if (index > 0)
                    this.settings[keyValue.Substring(0, index)] = keyValue.Substring(index + 1);
            }
        }

        public bool IsOpen { get; private set; }

        public void Open()
        {
            this.Open(false);
        }

        /// <summary>
        /// Opens the connection; the stand-in system has one server, so load balancing changes nothing.
        /// </summary>
        public void Open(bool loadBalancing)
        {
            string folder;
            if (!this.settings.TryGetValue("ASHOST", out folder) || string.IsNullOrWhiteSpace(folder))
                throw new IOException("Cannot connect to the SAP system: the connection string names no ASHOST.");

            folder = Path.GetFullPath(folder);
            if (!Directory.Exists(folder))
                throw new IOException($"Cannot connect to the SAP system '{folder}': the system cannot be reached.");

            this.systemFolder = folder;
            this.IsOpen = true;
        }

        public void Close()
        {
            this.IsOpen = false;
            this.systemFolder = null;
        }

        public Query CreateQuery(WorkSpace workSpace, string userGroup, string queryName)
        {
            var groupFolder = FindEntry(this.GetWorkSpaceFolder(workSpace), userGroup, true);
            var dataFile = FindEntry(groupFolder, queryName + ".csv", false);
            if (dataFile == null)
                throw new InvalidOperationException($"The query '{queryName}' of user group '{userGroup}' does not exist in the work space '{workSpace}'!");

            return new Query(Path.GetFileName(groupFolder), dataFile);
        }

        internal string GetWorkSpaceFolder(WorkSpace workSpace)
        {
            if (!this.IsOpen)
                throw new InvalidOperationException("The connection to the SAP system is not open!");

            return FindEntry(this.systemFolder, workSpace.ToString(), true);
        }

        /// <summary>
        /// Finds a file or folder in the directory by name, ignoring case; null if there is none.
        /// </summary>
        internal static string FindEntry(string directory, string name, bool isDirectory)
        {
            if (directory == null || string.IsNullOrEmpty(name) || !Directory.Exists(directory))
                return null;

            var entries = isDirectory ? Directory.GetDirectories(directory) : Directory.GetFiles(directory);
            return entries.FirstOrDefault(e => Path.GetFileName(e) == name)
                ?? entries.FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace ERPConnect.Queries
{
    public enum WorkSpace
    {
        StandardArea,
        GlobalArea
    }

    public enum Sign
    {
        Including,
        Excluding
    }

    public enum RangeOption
    {
        EqualTo,
        NotEqualTo,
        GreaterThan,
        GreaterThanOrEqualTo,
        LessThan,
        LessThanOrEqualTo,
        Between,
        NotBetween,
        ContainsPattern,
        NotContainsPattern
    }

    public class Query
    {
        private readonly string dataFile;

        private readonly QueryDefinition definition;

        internal Query(string userGroup, string dataFile)
        {
            this.dataFile = dataFile;
            this.Name = Path.GetFileNameWithoutExtension(dataFile);
            this.UserGroup = userGroup;
            this.definition = QueryDefinition.Load(dataFile);

            var header = CsvFile.Read(dataFile).FirstOrDefault() ?? new List<string>();
            foreach (var fieldName in header)
            {
                string description = null;
                this.definition.Fields?.TryGetValue(fieldName, out description);
                this.Fields.Add(new QueryField(fieldName, description ?? fieldName));
            }

            if (this.definition.SelectionParameters == null)
            {
                foreach (var field in this.Fields)
                    this.SelectionParameters.Add(new QuerySelectionParameter(field.Name, field.Name, field.Description, false));
            }
            else
            {
                foreach (var parameter in this.definition.SelectionParameters)
                {
                    if (!header.Contains(parameter.FieldName))
                        throw new InvalidOperationException($"The selection parameter '{parameter.Name}' of query '{this.Name}' names the unknown field '{parameter.FieldName}'!");

                    this.SelectionParameters.Add(new QuerySelectionParameter(parameter.Name, parameter.FieldName, parameter.Description, parameter.Obligatory));
                }
            }
        }

        public string Name { get; }

        public string UserGroup { get; }

        public string Variant { get; set; }

        public int MaxRows { get; set; }

        public List<QueryField> Fields { get; } = new List<QueryField>();

        public QuerySelectionParameterCollection SelectionParameters { get; } = new QuerySelectionParameterCollection();

        public DataTable Result { get; private set; }

        internal List<VariantDefinition> Variants => this.definition.Variants ?? new List<VariantDefinition>();

        public void Execute()
        {
            var records = CsvFile.Read(this.dataFile);
            var header = records.FirstOrDefault() ?? new List<string>();
            var rows = records.Skip(1).ToList();

            // the selection: the ranges set on the parameters plus those of the variant
            var selection = this.SelectionParameters.ToDictionary(p => p, p => p.Ranges.ToList());
            if (!string.IsNullOrWhiteSpace(this.Variant))
            {
                var variant = this.Variants.FirstOrDefault(v => string.Equals(v.Name, this.Variant, StringComparison.OrdinalIgnoreCase));
                if (variant == null)
                    throw new InvalidOperationException($"The variant '{this.Variant}' does not exist for query '{this.Name}'!");

                foreach (var range in variant.Ranges ?? new List<RangeDefinition>())
                {
                    var parameter = this.SelectionParameters[range.Parameter];
                    if (parameter == null)
                        throw new InvalidOperationException($"The variant '{this.Variant}' names the unknown selection parameter '{range.Parameter}'!");

                    selection[parameter].Add(new SelectionRange(range.Sign, range.Option, range.Low, range.High));
                }
            }

            var missing = selection.FirstOrDefault(s => s.Key.Obligatory && s.Value.Count == 0).Key;
            if (missing != null)
                throw new InvalidOperationException($"The obligatory selection parameter '{missing.Name}' of query '{this.Name}' has no value!");

            var table = new DataTable(this.Name);
            for (var i = 0; i < header.Count; i++)
                table.Columns.Add(header[i], columnType(rows.Select(r => i < r.Count ? r[i] : "")));

            foreach (var row in rows)
            {
                if (this.MaxRows > 0 && table.Rows.Count >= this.MaxRows)
                    break;

                var selected = selection.Where(s => s.Value.Count > 0).All(s =>
                {
                    var index = header.IndexOf(s.Key.FieldName);
                    var value = index < row.Count ? row[index] : "";
                    var numeric = table.Columns[index].DataType != typeof(string);
                    var including = s.Value.Where(r => r.Sign == Sign.Including).ToList();

                    return (including.Count == 0 || including.Any(r => r.Matches(value, numeric)))
                        && !s.Value.Where(r => r.Sign == Sign.Excluding).Any(r => r.Matches(value, numeric));
                });
                if (!selected)
                    continue;

                var dataRow = table.NewRow();
                for (var i = 0; i < header.Count; i++)
                {
                    var value = i < row.Count ? row[i] : "";
                    var type = table.Columns[i].DataType;
                    if (type == typeof(string))
                        dataRow[i] = value;
                    else if (value.Length == 0)
                        dataRow[i] = DBNull.Value;
                    else if (type == typeof(long))
                        dataRow[i] = long.Parse(value, CultureInfo.InvariantCulture);
                    else
                        dataRow[i] = decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);
                }
                table.Rows.Add(dataRow);
            }

            this.Result = table;
        }

        private static Type columnType(IEnumerable<string> values)
        {
            var filled = values.Where(v => v.Length > 0).ToList();
            if (filled.Count == 0 || !filled.All(isNumber))
                return typeof(string);

            return filled.All(v => long.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)) ? typeof(long) : typeof(decimal);
        }

        private static bool isNumber(string value)
        {
            var digits = value.TrimStart('-');
            if (digits.Length > 1 && digits[0] == '0' && digits[1] != '.')
                return false;

            return decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _);
        }
    }

    public class QueryField
    {
        internal QueryField(string name, string description)
        {
            this.Name = name;
            this.Description = description;
        }

        public string Name { get; }

        public string Description { get; }
    }

    public class QuerySelectionParameterCollection : Collection<QuerySelectionParameter>
    {
        /// <summary>
        /// Gets the selection parameter of the name (ignoring case); null if the query has none of that name.
        /// </summary>
        public QuerySelectionParameter this[string name] =>
            this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class QuerySelectionParameter
    {
        internal QuerySelectionParameter(string name, string fieldName, string descriptionText, bool obligatory)
        {
            this.Name = name;
            this.FieldName = fieldName;
            this.DescriptionText = descriptionText;
            this.Obligatory = obligatory;
        }

        public string Name { get; }

        public string FieldName { get; }

        public string DescriptionText { get; }

        public bool Obligatory { get; }

        public SelectionRangeCollection Ranges { get; } = new SelectionRangeCollection();
    }

    public class SelectionRangeCollection : Collection<SelectionRange>
    {
        public void Add(Sign sign, RangeOption option, string lowValue)
        {
            this.Add(new SelectionRange(sign, option, lowValue, null));
        }

        public void Add(Sign sign, RangeOption option, string lowValue, string highValue)
        {
            this.Add(new SelectionRange(sign, option, lowValue, highValue));
        }
    }

    public class SelectionRange
    {
        internal SelectionRange(Sign sign, RangeOption option, string lowValue, string highValue)
        {
            this.Sign = sign;
            this.Option = option;
            this.LowValue = lowValue ?? "";
            this.HighValue = highValue ?? "";
        }

        public Sign Sign { get; }

        public RangeOption Option { get; }

        public string LowValue { get; }

        public string HighValue { get; }

        internal bool Matches(string value, bool numeric)
        {
            switch (this.Option)
            {
                case RangeOption.EqualTo:
                    return compare(value, this.LowValue, numeric) == 0;
                case RangeOption.NotEqualTo:
                    return compare(value, this.LowValue, numeric) != 0;
                case RangeOption.GreaterThan:
                    return compare(value, this.LowValue, numeric) > 0;
                case RangeOption.GreaterThanOrEqualTo:
                    return compare(value, this.LowValue, numeric) >= 0;
                case RangeOption.LessThan:
                    return compare(value, this.LowValue, numeric) < 0;
                case RangeOption.LessThanOrEqualTo:
                    return compare(value, this.LowValue, numeric) <= 0;
                case RangeOption.Between:
                    return compare(value, this.LowValue, numeric) >= 0 && compare(value, this.HighValue, numeric) <= 0;
                case RangeOption.NotBetween:
                    return compare(value, this.LowValue, numeric) < 0 || compare(value, this.HighValue, numeric) > 0;
                case RangeOption.ContainsPattern:
                    return Pattern.Matches(value, this.LowValue, false);
                case RangeOption.NotContainsPattern:
                    return !Pattern.Matches(value, this.LowValue, false);
                default:
                    throw new NotSupportedException($"The range option '{this.Option}' is not supported!");
            }
        }

        private static int compare(string value, string other, bool numeric)
        {
            decimal a, b;
            if (numeric
                && decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out a)
                && decimal.TryParse(other, NumberStyles.Number, CultureInfo.InvariantCulture, out b))
                return a.CompareTo(b);

            return string.CompareOrdinal(value, other);
        }
    }

    internal static class Pattern
    {
        /// <summary>
        /// Matches the whole value against a pattern where '*' stands for any characters and '+' for one character.
        /// </summary>
        internal static bool Matches(string value, string pattern, bool ignoreCase)
        {
            var expression = "^" + Regex.Escape(pattern ?? "").Replace("\\*", ".*").Replace("\\+", ".") + "$";
            return Regex.IsMatch(value ?? "", expression, RegexOptions.Singleline | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));
        }

        /// <summary>
        /// A search pattern: empty or '*' finds everything.
        /// </summary>
        internal static bool Finds(string value, string pattern)
        {
            return string.IsNullOrEmpty(pattern) || pattern == "*" || Matches(value, pattern, true);
        }
    }

    internal class QueryDefinition
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public string Description { get; set; }

        public Dictionary<string, string> Fields { get; set; }

        public List<SelectionParameterDefinition> SelectionParameters { get; set; }

        public List<VariantDefinition> Variants { get; set; }

        internal static QueryDefinition Load(string dataFile)
        {
            var file = Path.ChangeExtension(dataFile, ".json");
            if (!File.Exists(file))
                return new QueryDefinition();

            var definition = JsonSerializer.Deserialize<QueryDefinition>(File.ReadAllText(file), options) ?? new QueryDefinition();
            if (definition.Fields != null)
                definition.Fields = new Dictionary<string, string>(definition.Fields, StringComparer.OrdinalIgnoreCase);
            return definition;
        }
    }

    internal class SelectionParameterDefinition
    {
        public string Name { get; set; }

        public string FieldName { get; set; }

        public string Description { get; set; }

        public bool Obligatory { get; set; }
    }

    internal class VariantDefinition
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public List<RangeDefinition> Ranges { get; set; }
    }

    internal class RangeDefinition
    {
        public string Parameter { get; set; }

        public Sign Sign { get; set; }

        public RangeOption Option { get; set; }

        public string Low { get; set; }

        public string High { get; set; }
    }

    internal static class CsvFile
    {
        /// <summary>
        /// Reads the records of a comma separated file; quoted fields may hold commas, doubled quotes and line breaks.
        /// </summary>
        internal static List<List<string>> Read(string file)
        {
            var text = File.ReadAllText(file);
            var records = new List<List<string>>();
            var record = new List<string>();
            var field = new StringBuilder();
            var quoted = false;

            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                        field.Append(text[++i]);
                    else if (c == '"')
                        quoted = false;
                    else
                        field.Append(c);
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    record.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                        i++;
                    record.Add(field.ToString());
                    field.Clear();
                    if (record.Count > 1 || record[0].Length > 0)
                        records.Add(record);
                    record = new List<string>();
                }
                else
                    field.Append(c);
            }

            record.Add(field.ToString());
            if (record.Count > 1 || record[0].Length > 0)
                records.Add(record);

            return records;
        }
    }
}

namespace ERPConnect.Queries.QueryHelper
{
    public class QueryHelper
    {
        private readonly R3Connection connection;

        public QueryHelper(R3Connection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Lists the user groups of the work space whose names match the search pattern ('*' for any characters).
        /// </summary>
        public List<SearchResultUserGroupsRow> SearchForUserGroups(WorkSpace workSpace, string searchPattern)
        {
            return this.userGroupFolders(workSpace, searchPattern)
                .Select(folder =>
                {
                    var descriptionFile = R3Connection.FindEntry(folder, "description.txt", false);
                    var description = descriptionFile == null ? "" : (File.ReadLines(descriptionFile).FirstOrDefault() ?? "").Trim();
                    return new SearchResultUserGroupsRow(Path.GetFileName(folder), description);
                })
                .ToList();
        }

        /// <summary>
        /// Lists the queries of the user groups matching userGroup whose names match the search pattern and
        /// whose descriptions match the description pattern (empty or '*' for all).
        /// </summary>
        public List<SearchResultQueryRow> SearchForQueries(WorkSpace workSpace, string userGroup, string searchPattern, string descriptionPattern)
        {
            var result = new List<SearchResultQueryRow>();
            foreach (var folder in this.userGroupFolders(workSpace, userGroup))
            {
                foreach (var file in Directory.GetFiles(folder, "*.csv").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    var description = QueryDefinition.Load(file).Description ?? "";
                    if (Pattern.Finds(name, searchPattern) && Pattern.Finds(description, descriptionPattern))
                        result.Add(new SearchResultQueryRow(name, description, Path.GetFileName(folder)));
                }
            }
            return result;
        }

        /// <summary>
        /// Lists the variants of a query.
        /// </summary>
        public List<SearchResultVariantsRow> SearchForVariants(WorkSpace workSpace, string userGroup, string queryName)
        {
            return this.connection.CreateQuery(workSpace, userGroup, queryName).Variants
                .Select(v => new SearchResultVariantsRow(v.Name, v.Description ?? ""))
                .ToList();
        }

        private IEnumerable<string> userGroupFolders(WorkSpace workSpace, string pattern)
        {
            var workSpaceFolder = this.connection.GetWorkSpaceFolder(workSpace);
            if (workSpaceFolder == null)
                return Enumerable.Empty<string>();

            return Directory.GetDirectories(workSpaceFolder)
                .Where(folder => Pattern.Finds(Path.GetFileName(folder), pattern))
                .OrderBy(folder => folder, StringComparer.OrdinalIgnoreCase);
        }
    }

    public class SearchResultUserGroupsRow
    {
        internal SearchResultUserGroupsRow(string userGroup, string descriptionText)
        {
            this.UserGroup = userGroup;
            this.DescriptionText = descriptionText;
        }

        public string UserGroup { get; }

        public string DescriptionText { get; }
    }

    public class SearchResultQueryRow
    {
        internal SearchResultQueryRow(string queryName, string descriptionText, string userGroup)
        {
            this.QueryName = queryName;
            this.DescriptionText = descriptionText;
            this.UserGroup = userGroup;
        }

        public string QueryName { get; }

        public string DescriptionText { get; }

        public string UserGroup { get; }
    }

    public class SearchResultVariantsRow
    {
        internal SearchResultVariantsRow(string variantName, string descriptionText)
        {
            this.VariantName = variantName;
            this.DescriptionText = descriptionText;
        }

        public string VariantName { get; }

        public string DescriptionText { get; }
    }
}
