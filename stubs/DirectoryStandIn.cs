/*
 * Stand-in for the directory behind System.DirectoryServices (Windows-only Active Directory): the directory
 * entries come from a JSON file that the setting "Directory:EntriesFile" names; the start hands its
 * IConfiguration over with DirectoryStandIn.Configuration = configuration. The file is read on every search,
 * so changes to it are seen at once. Without the setting (or without a RootDSE entry) the machine belongs to
 * no domain and Domain.GetCurrentDomain() throws, as it does on a machine outside Active Directory.
 *
 * File format: a JSON array of entries. Each entry is an object with "dn" (its distinguished name) and its
 * attributes, each an attribute name with one value (string, number, true/false) or an array of values.
 * Attribute names and string values compare ignoring case, as in Active Directory. "objectGUID" is written
 * as GUID text and read as its 16 bytes, as the directory hands it out. "objectCategory" is written as the
 * short class name the filters use (person, crossRef). The entry with "dn": "RootDSE" describes the domain:
 * "defaultNamingContext" (e.g. "DC=example,DC=local", the domain example.local, where searches without a
 * root start) and "configurationNamingContext" (e.g. "CN=Configuration,DC=example,DC=local"). Example:
 *
 * [
 *   { "dn": "RootDSE", "defaultNamingContext": "DC=example,DC=local",
 *     "configurationNamingContext": "CN=Configuration,DC=example,DC=local" },
 *   { "dn": "CN=EXAMPLE,CN=Partitions,CN=Configuration,DC=example,DC=local", "objectCategory": "crossRef",
 *     "dnsRoot": "example.local", "netBIOSName": "EXAMPLE" },
 *   { "dn": "CN=Jane Doe,OU=Staff,DC=example,DC=local", "objectCategory": "person",
 *     "objectClass": [ "top", "person", "organizationalPerson", "user" ], "sAMAccountName": "jdoe",
 *     "objectGUID": "3f2504e0-4f89-11d3-9a0c-0305e82c3301", "mail": "jane.doe@example.local",
 *     "givenName": "Jane", "sn": "Doe" }
 * ]
 *
 * Search filters (RFC 4515): (&...), (|...), (!...), (attr=value), (attr=*) and substrings (attr=ab*cd*),
 * with \XX escapes in values; a filter matches an attribute when one of its values matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace VELVERO.BrameLia.Stubs
{
    /// <summary>
    /// Where the directory stand-in finds its entries.
    /// </summary>
    public static class DirectoryStandIn
    {
        /// <summary>
        /// The setting that names the entries file.
        /// </summary>
        public const string EntriesFileSetting = "Directory:EntriesFile";

        /// <summary>
        /// The configuration the setting is read from (handed over by the start).
        /// </summary>
        public static IConfiguration Configuration { get; set; }

        internal static List<DirectoryStandInEntry> LoadEntries()
        {
            var file = Configuration?[EntriesFileSetting];
            if (string.IsNullOrWhiteSpace(file))
            {
                throw new InvalidOperationException($"This machine belongs to no directory: the setting '{EntriesFileSetting}' names no entries file.");
            }

            using (var document = JsonDocument.Parse(File.ReadAllText(file)))
            {
                var entries = new List<DirectoryStandInEntry>();
                foreach (var element in document.RootElement.EnumerateArray())
                {
                    var entry = new DirectoryStandInEntry();
                    foreach (var property in element.EnumerateObject())
                    {
                        if (property.Name.Equals("dn", StringComparison.OrdinalIgnoreCase))
                        {
                            entry.Dn = property.Value.GetString();
                            continue;
                        }

                        var values = property.Value.ValueKind == JsonValueKind.Array
                            ? property.Value.EnumerateArray().Select(v => readValue(property.Name, v)).ToList()
                            : new List<object> { readValue(property.Name, property.Value) };
                        entry.Attributes[property.Name] = values;
                    }

                    entries.Add(entry);
                }

                return entries;
            }
        }

        internal static DirectoryStandInEntry FindEntry(string dn)
        {
            var normalized = NormalizeDn(dn);
            return LoadEntries().FirstOrDefault(e => NormalizeDn(e.Dn) == normalized);
        }

        internal static DirectoryStandInEntry RootDse()
        {
            return FindEntry("RootDSE")
                   ?? throw new InvalidOperationException($"This machine belongs to no directory: the entries file has no RootDSE entry.");
        }

        /// <summary>
        /// Finds the entries below <paramref name="rootDn"/> in the given scope (0 base, 1 one level, 2 subtree)
        /// that match the filter, in the order of the file.
        /// </summary>
        internal static IEnumerable<DirectoryStandInEntry> Search(string rootDn, int scope, string filter)
        {
            var root = NormalizeDn(rootDn);
            var parsedFilter = new FilterParser(string.IsNullOrWhiteSpace(filter) ? "(objectClass=*)" : filter).Parse();

            foreach (var entry in LoadEntries())
            {
                var dn = NormalizeDn(entry.Dn);
                var inScope = scope == 0 ? dn == root
                    : scope == 1 ? parentDn(dn) == root
                    : dn == root || dn.EndsWith("," + root, StringComparison.Ordinal);
                if (inScope && parsedFilter(entry))
                {
                    yield return entry;
                }
            }
        }

        /// <summary>
        /// The distinguished name of an ADs path ("LDAP://RootDSE", "LDAP://server/CN=...,DC=...", "CN=...", or a domain's DNS or NetBIOS name for its root).
        /// </summary>
        internal static string DnOfPath(string path)
        {
            var dn = path ?? string.Empty;
            if (dn.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
            {
                dn = dn.Substring("LDAP://".Length);
                var slash = dn.IndexOf('/');
                if (slash >= 0)
                {
                    dn = dn.Substring(slash + 1);
                }
                else if (!dn.Contains('=') && !dn.Equals("RootDSE", StringComparison.OrdinalIgnoreCase))
                {
                    // a domain bound by its name (DNS or NetBIOS): the root of that domain
                    var dnsName = dn.Contains('.') ? dn : LoadEntries()
                        .FirstOrDefault(e => e.Values("netBIOSName").Any(v => string.Equals(v?.ToString(), dn, StringComparison.OrdinalIgnoreCase)))
                        ?.Values("dnsRoot").FirstOrDefault()?.ToString() ?? dn;
                    dn = string.Join(",", dnsName.Split('.').Select(part => "DC=" + part));
                }
            }

            return dn;
        }

        internal static string NormalizeDn(string dn)
        {
            return string.Join(",", splitDn(dn ?? string.Empty).Select(rdn =>
            {
                var equals = rdn.IndexOf('=');
                return equals < 0
                    ? rdn.Trim().ToLowerInvariant()
                    : rdn.Substring(0, equals).Trim().ToLowerInvariant() + "=" + rdn.Substring(equals + 1).Trim().ToLowerInvariant();
            }));
        }

        private static string parentDn(string normalizedDn)
        {
            var rdns = splitDn(normalizedDn);
            return string.Join(",", rdns.Skip(1));
        }

        private static List<string> splitDn(string dn)
        {
            var rdns = new List<string>();
            var current = new StringBuilder();
            for (var i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\' && i + 1 < dn.Length)
                {
                    current.Append(dn[i]).Append(dn[++i]);
                }
                else if (dn[i] == ',')
                {
                    rdns.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(dn[i]);
                }
            }

            if (current.Length > 0)
            {
                rdns.Add(current.ToString());
            }

            return rdns;
        }

        private static object readValue(string attribute, JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    if (attribute.Equals("objectGUID", StringComparison.OrdinalIgnoreCase))
                    {
                        return Guid.Parse(value.GetString()).ToByteArray();
                    }

                    return value.GetString();
                case JsonValueKind.Number:
                    if (value.TryGetInt32(out var i))
                    {
                        return i;
                    }

                    if (value.TryGetInt64(out var l))
                    {
                        return l;
                    }

                    return value.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Parses an LDAP search filter into a predicate over entries.
        /// </summary>
        private class FilterParser
        {
            private readonly string filter;
            private int position;

            public FilterParser(string filter)
            {
                this.filter = filter.Trim();
            }

            public Func<DirectoryStandInEntry, bool> Parse()
            {
                var predicate = parseFilter();
                if (position != filter.Length)
                {
                    throw invalid();
                }

                return predicate;
            }

            private Func<DirectoryStandInEntry, bool> parseFilter()
            {
                expect('(');
                Func<DirectoryStandInEntry, bool> predicate;
                switch (peek())
                {
                    case '&':
                        position++;
                        var all = parseList();
                        predicate = e => all.All(p => p(e));
                        break;
                    case '|':
                        position++;
                        var any = parseList();
                        predicate = e => any.Any(p => p(e));
                        break;
                    case '!':
                        position++;
                        var not = parseFilter();
                        predicate = e => !not(e);
                        break;
                    default:
                        predicate = parseItem();
                        break;
                }

                expect(')');
                return predicate;
            }

            private List<Func<DirectoryStandInEntry, bool>> parseList()
            {
                var list = new List<Func<DirectoryStandInEntry, bool>>();
                while (peek() == '(')
                {
                    list.Add(parseFilter());
                }

                return list;
            }

            private Func<DirectoryStandInEntry, bool> parseItem()
            {
                var end = filter.IndexOf(')', position);
                if (end < 0)
                {
                    throw invalid();
                }

                var item = filter.Substring(position, end - position);
                position = end;

                var equals = item.IndexOf('=');
                if (equals <= 0 || "<>~:".IndexOf(item[equals - 1]) >= 0)
                {
                    throw invalid();
                }

                var attribute = item.Substring(0, equals).Trim();
                var rawValue = item.Substring(equals + 1);
                if (rawValue == "*")
                {
                    return e => e.Values(attribute).Count > 0;
                }

                var parts = rawValue.Split('*').Select(unescape).ToList();
                if (parts.Count == 1)
                {
                    return e => e.Values(attribute).Any(v => string.Equals(valueText(v), parts[0], StringComparison.OrdinalIgnoreCase));
                }

                return e => e.Values(attribute).Any(v => matchesSubstrings(valueText(v), parts));
            }

            private static bool matchesSubstrings(string value, List<string> parts)
            {
                if (value == null)
                {
                    return false;
                }

                var initial = parts[0];
                var final = parts[parts.Count - 1];
                if (!value.StartsWith(initial, StringComparison.OrdinalIgnoreCase)
                    || !value.EndsWith(final, StringComparison.OrdinalIgnoreCase)
                    || value.Length < initial.Length + final.Length)
                {
                    return false;
                }

                var index = initial.Length;
                var limit = value.Length - final.Length;
                foreach (var part in parts.Skip(1).Take(parts.Count - 2))
                {
                    var found = value.IndexOf(part, index, limit - index, StringComparison.OrdinalIgnoreCase);
                    if (found < 0)
                    {
                        return false;
                    }

                    index = found + part.Length;
                }

                return true;
            }

            private static string valueText(object value)
            {
                if (value is byte[] bytes)
                {
                    return Encoding.Latin1.GetString(bytes);
                }

                return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }

            private string unescape(string value)
            {
                var bytes = new List<byte>();
                for (var i = 0; i < value.Length; i++)
                {
                    if (value[i] == '\\')
                    {
                        if (i + 2 >= value.Length)
                        {
                            throw invalid();
                        }

                        bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                        i += 2;
                    }
                    else
                    {
                        bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
                    }
                }

                return Encoding.UTF8.GetString(bytes.ToArray());
            }

            private char peek()
            {
                return position < filter.Length ? filter[position] : '\0';
            }

            private void expect(char c)
            {
                if (peek() != c)
                {
                    throw invalid();
                }

                position++;
            }

            private ArgumentException invalid()
            {
                return new ArgumentException($"The {filter} search filter is invalid.");
            }
        }
    }

    /// <summary>
    /// One entry of the directory file.
    /// </summary>
    internal class DirectoryStandInEntry
    {
        public string Dn { get; set; }

        public Dictionary<string, List<object>> Attributes { get; } = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public List<object> Values(string attribute)
        {
            return Attributes.TryGetValue(attribute, out var values) ? values : new List<object>();
        }
    }
}
