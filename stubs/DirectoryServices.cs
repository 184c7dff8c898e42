/*
 * Stand-in for System.DirectoryServices and System.DirectoryServices.ActiveDirectory (Windows-only Active
 * Directory): only the members the directory service calls (DirectoryEntry with its Properties,
 * DirectorySearcher with Filter, SearchScope, PropertiesToLoad and FindOne, SearchResult, Domain.GetCurrentDomain).
 * The entries come from the file that the setting "Directory:EntriesFile" names; its format and the filters
 * understood are described in DirectoryStandIn.cs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using VELVERO.BrameLia.Stubs;

namespace System.DirectoryServices
{
    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    /// <summary>
    /// An entry of the directory, bound by its ADs path ("LDAP://RootDSE", "LDAP://CN=...,DC=...", "LDAP://EXAMPLE" for the root of a domain).
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        private PropertyCollection properties;

        public DirectoryEntry(string path)
        {
            Path = path;
        }

        internal DirectoryEntry(DirectoryStandInEntry entry)
        {
            Path = "LDAP://" + entry.Dn;
            properties = new PropertyCollection(entry.Attributes);
        }

        /// <summary>
        /// Internal and read-only here, whereas the library's DirectoryEntry.Path is public and
        /// settable.
        /// </summary>
        internal string Path { get; }

        /// <summary>
        /// Does nothing here; the library's Dispose releases the underlying COM object.
        /// </summary>
        public void Dispose()
        {
        }

        public PropertyCollection Properties
        {
            get
            {
                if (properties == null)
                {
                    var entry = DirectoryStandIn.FindEntry(DirectoryStandIn.DnOfPath(Path))
                                ?? throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
                    properties = new PropertyCollection(entry.Attributes);
                }

                return properties;
            }
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, List<object>> attributes;

        internal PropertyCollection(Dictionary<string, List<object>> attributes)
        {
            this.attributes = attributes;
        }

        public PropertyValueCollection this[string propertyName] =>
            new PropertyValueCollection(attributes.TryGetValue(propertyName, out var values) ? values : new List<object>());

        public bool Contains(string propertyName)
        {
            return attributes.ContainsKey(propertyName);
        }
    }

    public class PropertyValueCollection
    {
        private readonly List<object> values;

        internal PropertyValueCollection(List<object> values)
        {
            this.values = values;
        }

        public object this[int index] => values[index];

        public int Count => values.Count;

        /// <summary>
        /// Null without values, the value itself with one, all values as an array with more.
        /// </summary>
        public object Value => values.Count == 0 ? null : values.Count == 1 ? values[0] : values.ToArray();
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry searchRoot;

        /// <summary>
        /// Searches the current domain.
        /// </summary>
        public DirectorySearcher()
        {
        }

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
        }

        public string Filter { get; set; } = "(objectClass=*)";

        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;

        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        /// <summary>
        /// The first entry that matches the filter, or null.
        /// </summary>
        public SearchResult FindOne()
        {
            var rootDn = searchRoot != null
                ? DirectoryStandIn.DnOfPath(searchRoot.Path)
                : DirectoryStandIn.RootDse().Values("defaultNamingContext").FirstOrDefault()?.ToString();
            var entry = DirectoryStandIn.Search(rootDn, (int)SearchScope, Filter).FirstOrDefault();
            return entry == null ? null : new SearchResult(entry, PropertiesToLoad.Cast<string>().ToList());
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        private readonly DirectoryStandInEntry entry;

        internal SearchResult(DirectoryStandInEntry entry, List<string> propertiesToLoad)
        {
            this.entry = entry;
            Properties = new ResultPropertyCollection(entry.Attributes
                .Where(a => propertiesToLoad.Count == 0 || propertiesToLoad.Contains(a.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(a => a.Key.ToLowerInvariant(), a => a.Value));
        }

        public ResultPropertyCollection Properties { get; }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(entry);
        }
    }

    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, List<object>> properties;

        internal ResultPropertyCollection(Dictionary<string, List<object>> properties)
        {
            this.properties = properties;
        }

        public ResultPropertyValueCollection this[string name] =>
            new ResultPropertyValueCollection(properties.TryGetValue(name.ToLowerInvariant(), out var values) ? values : new List<object>());

        public bool Contains(string propertyName)
        {
            return properties.ContainsKey(propertyName.ToLowerInvariant());
        }
    }

    public class ResultPropertyValueCollection
    {
        private readonly List<object> values;

        internal ResultPropertyValueCollection(List<object> values)
        {
            this.values = values;
        }

        public object this[int index] => values[index];

        public int Count => values.Count;
    }
}

namespace System.DirectoryServices.ActiveDirectory
{
    public class Domain : IDisposable
    {
        private Domain(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The DNS name of the domain, e.g. example.local.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The domain of this machine: the one the RootDSE entry's defaultNamingContext names.
        /// </summary>
        public static Domain GetCurrentDomain()
        {
            // Reads the DNS name from the entries file, e.g. "DC=example,DC=local" gives
            // "example.local". Without a defaultNamingContext it throws InvalidOperationException,
            // where the library contacts a domain controller and throws
            // ActiveDirectoryObjectNotFoundException when it cannot reach the domain.
            var namingContext = DirectoryStandIn.RootDse().Values("defaultNamingContext").FirstOrDefault()?.ToString()
                                ?? throw new InvalidOperationException("The RootDSE entry has no defaultNamingContext.");
            var name = string.Join(".", namingContext.Split(',')
                .Select(rdn => rdn.Trim())
                .Where(rdn => rdn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(rdn => rdn.Substring(3).Trim()));
            return new Domain(name);
        }

        public void Dispose()
        {
        }
    }
}
