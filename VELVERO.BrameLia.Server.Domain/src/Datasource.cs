/*
 * Maps one row of dbo.Datasources and keeps two parts of it in derived form: the connection
 * string, encrypted with DPAPI in machine scope, and a configuration XML document of typed
 * properties. The XML has a Configuration root with Property elements that carry name, type and
 * isEncrypted attributes and hold the value as CDATA; GetProperty and GetProperties read it, and
 * SetProperty and UnsetProperty rewrite it. Every read of ConfigurationXml parses
 * ConfigurationXmlString afresh, so each editing method must assign the changed document back to
 * store it. Encrypted properties are DPAPI bytes kept as a Base64 string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.OleDb;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VELVERO.BrameLia.Common;
using Serilog;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("Datasources", Schema = "dbo")]
    public class Datasource
    {
        #region Table

        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int DatasourceId { get; set; }

        [MaxLength(100)]
        public string GlobalId { get; set; }

        [Required, MaxLength(100)]
        public string Name { get; set; }

        [Required(AllowEmptyStrings = true), MaxLength(500)]
        public string Description { get; set; }

        /// <summary>
        /// Only TypeString reaches the database and JSON; this enum is the in-memory value that
        /// both of its accessors go through.
        /// </summary>
        [JsonIgnore, NotMapped]
        public DatasourceType Type { get; set; }

        [JsonProperty("type"), Column("Type")]
        [Required, MaxLength(100)]
        public string TypeString
        {
            // Written upper-case and parsed ignoring case, so "oledb" gives OleDb, which is stored
            // as "OLEDB"; a name not in DatasourceType makes Enum.Parse throw ArgumentException.
            get => Type.ToString().ToUpper();
            set => Type = (DatasourceType)Enum.Parse(typeof(DatasourceType), value, true);
        }

        /// <summary>
        /// LocalMachine scope lets any account on the same machine decrypt these bytes, but bytes
        /// copied to another machine cannot be unprotected there.
        /// </summary>
        [NotMapped, JsonIgnore]
        public string ConnectionStringProtected
        {
            get
            {
                // A null or empty array stands for no connection string, matching the setter,
                // which stores null for a null or empty string.
                if (this.ConnectionStringEncrypted == null || this.ConnectionStringEncrypted.Length == 0) return null;
                var decryptedBytes = ProtectedData.Unprotect(ConnectionStringEncrypted, null, DataProtectionScope.LocalMachine);
                var decryptedString = Encoding.ASCII.GetString(decryptedBytes);
                return decryptedString;
            }

            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    this.ConnectionStringEncrypted = null;
                    return;
                }

                // Encoded as ASCII here and decoded as ASCII in the getter, so both sides must
                // keep the same encoding.
                var valueBytes = Encoding.ASCII.GetBytes(value);
                var encryptedBytes = ProtectedData.Protect(valueBytes, null, DataProtectionScope.LocalMachine);
                this.ConnectionStringEncrypted = encryptedBytes;
            }
        }

        [JsonIgnore]
        public byte[] ConnectionStringEncrypted { get; set; }

        [Column("ConnectionString")]
        public string ConnectionString { get; set; }
        [Column("ConfigurationXml", TypeName = "xml")]
        [JsonIgnore]
        public string ConfigurationXmlString { get; set; }

        /// <summary>
        /// Each get parses a new XDocument, so changing the returned document alters nothing until
        /// it is assigned back; the setter serialises it into ConfigurationXmlString, and null or
        /// whitespace-only text reads as null.
        /// </summary>
        [NotMapped, JsonIgnore]
        public XDocument ConfigurationXml
        {
            get
            {
                return (string.IsNullOrWhiteSpace(ConfigurationXmlString))
                    ? null
                    : XDocument.Parse(ConfigurationXmlString);
            }
            set
            {
                ConfigurationXmlString = (value != null) ? value.ToString() : null;
            }
        }

        #endregion

        /// <summary>
        /// Holds Technology after its first read; later changes to Type or to the connection string
        /// do not change the cached value.
        /// </summary>
        private Lazy<string> technologyLazy;

        #region Constructors

        public Datasource()
        {
            technologyLazy = new Lazy<string>(() =>
            {
                // For OLE DB the provider named in the decrypted connection string is used, e.g.
                // "Provider=Abc.1;Data Source=x" yields "ABC.1"; every other type yields its
                // upper-case enum name, such as "TERADATA".
                if (this.Type == DatasourceType.OleDb)
                {
                    var conString = new OleDbConnectionStringBuilder(this.ConnectionStringProtected);
                    return conString.Provider?.ToUpper();
                }
                return this.Type.ToString().ToUpper();
            });
        }

        #endregion

        #region Methods
        /// <summary>
        /// Returns the value of the first Property whose name equals key, converted by its type
        /// attribute, or null when there is no document, no Configuration root or no such property.
        /// </summary>
        public object GetProperty(string key)
        {
            var cfgXml = this.ConfigurationXml;
            if (cfgXml == null) { return null; }

            var cfgNode = cfgXml.Element("Configuration");
            if (cfgNode == null) { return null; }

            var prop = cfgNode.Elements("Property").FirstOrDefault(p => (string)p.Attribute("name") == key);
            if (prop == null) { return null; }

            // The type is compared lower-cased, so the mixed-case names SetProperty writes, such
            // as big:JArray, match the big:jarray case below.
            var providerType = prop.Attribute("type").Value;
            object providerSpecificValue = null;

            switch (providerType.ToLower())
            {
                case "xs:string":
                    providerSpecificValue = prop.Value;
                    break;

                case "xs:decimal":
                    providerSpecificValue = Convert.ToDecimal(prop.Value);
                    break;

                case "xs:integer":
                    // Picks the smallest integer type that holds the number: "100" gives a short,
                    // "40000" overflows short (max 32767) and gives an int, and "3000000000"
                    // overflows int and gives a long; text that is not a number throws.
                    try
                    {
                        providerSpecificValue = Convert.ToInt16(prop.Value);
                    }
                    catch (OverflowException)
                    {
                        try
                        {
                            providerSpecificValue = Convert.ToInt32(prop.Value);
                        }
                        catch (OverflowException)
                        {
                            providerSpecificValue = Convert.ToInt64(prop.Value);
                        }
                    }
                    break;

                case "xs:boolean":
                    providerSpecificValue = Convert.ToBoolean(prop.Value);
                    break;

                case "xs:date":
                    providerSpecificValue = Convert.ToDateTime(prop.Value);
                    break;

                case ("big:jarray"):
                    // The JSON text is parsed and then cast, so a root that does not match the
                    // stored type, for example an object stored as big:jarray, throws
                    // InvalidCastException.
                    providerSpecificValue = (JArray)JsonConvert.DeserializeObject(prop.Value);
                    break;
                case ("big:jtoken"):
                    providerSpecificValue = (JToken)JsonConvert.DeserializeObject(prop.Value);
                    break;
                case ("big:jobject"):
                    providerSpecificValue = (JObject)JsonConvert.DeserializeObject(prop.Value);
                    break;
                default:
                    throw new Exception($"Invalid type-expression in property XML: {providerType}");
            }

            return providerSpecificValue;
        }

        /// <summary>
        /// Maps each Property name to a pair of its typed value and its isEncrypted flag; encrypted
        /// values come back as the stored Base64 text, not decrypted. A missing document or root
        /// gives an empty map, and two Properties with the same name make ToDictionary throw
        /// ArgumentException.
        /// </summary>
        public Dictionary<string, Tuple<object, bool>> GetProperties()
        {
            var cfgXml = this.ConfigurationXml;
            if (cfgXml == null) { return new Dictionary<string, Tuple<object, bool>>(); }

            var cfgNode = cfgXml.Element("Configuration");
            if (cfgNode == null) { return new Dictionary<string, Tuple<object, bool>>(); }

            var parsedProps = cfgNode.Elements("Property")
                .ToDictionary(
                    xProp => xProp.Attribute("name").Value,
                    xProp =>
                    {
                        string valueRaw = xProp.Value;
                        string providerType = xProp.Attribute("type").Value;
                        string isEncryptedString = xProp.Attribute("isEncrypted")?.Value;

                        bool isEncrypted = false;
                        // A missing or empty isEncrypted attribute counts as false; "True" or
                        // "false" parse in any case, while a value such as "yes" throws with the
                        // datasource id.
                        if (!string.IsNullOrEmpty(isEncryptedString) && !Boolean.TryParse(isEncryptedString, out isEncrypted))
                            throw new Exception($"Couldn't convert isEncrypted-attribute-value '{isEncryptedString}' of datasource {this.DatasourceId} to a boolean-type!");

                        object providerSpecificValue = null;

                        switch (providerType.ToLower())
                        {
                            case "xs:string":
                                providerSpecificValue = valueRaw;
                                break;

                            case "xs:decimal":
                                providerSpecificValue = Convert.ToDecimal(valueRaw);
                                break;

                            case "xs:integer":
                                try
                                {
                                    providerSpecificValue = Convert.ToInt16(valueRaw);
                                }
                                catch (OverflowException)
                                {
                                    try
                                    {
                                        providerSpecificValue = Convert.ToInt32(valueRaw);
                                    }
                                    catch (OverflowException)
                                    {
                                        providerSpecificValue = Convert.ToInt64(valueRaw);
                                    }
                                }
                                break;

                            case "xs:boolean":
                                providerSpecificValue = Convert.ToBoolean(valueRaw);
                                break;

                            case "xs:date":
                                providerSpecificValue = Convert.ToDateTime(valueRaw);
                                break;

                            case ("big:jarray"):
                                providerSpecificValue = (JArray)JsonConvert.DeserializeObject(xProp.Value);
                                break;
                            case ("big:jtoken"):
                                providerSpecificValue = (JToken)JsonConvert.DeserializeObject(xProp.Value);
                                break;
                            case ("big:jobject"):
                                providerSpecificValue = (JObject)JsonConvert.DeserializeObject(xProp.Value);
                                break;
                            default:
                                throw new Exception($"Invalid type-expression in property XML: {providerType}");
                        }
                        return Tuple.Create(providerSpecificValue, isEncrypted);
                    }
                );
            return parsedProps;
        }

        /// <summary>
        /// Reverses SetEncryptedProperty: decodes the stored Base64 string, unprotects it with
        /// DPAPI in machine scope and decodes it as ASCII; a missing property gives null.
        /// </summary>
        public string GetEncryptedProperty(string key)
        {
            try
            {
                var encryptedBase64String = this.GetProperty(key);
                if (encryptedBase64String == null) return null;
                var encryptedBytes = Convert.FromBase64String(encryptedBase64String.ToString());
                var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.LocalMachine);
                var decryptedString = Encoding.ASCII.GetString(decryptedBytes);
                return decryptedString;
            }
            catch (Exception ex)
            {
                // Any failure, such as invalid Base64 or bytes protected on another machine, is
                // rethrown with the key and id, and the original becomes the inner exception.
                throw new Exception($"Couldn't get encrypted property '{key}' of datsource (ID={this.DatasourceId}) because an exception occured!", ex);
            }
        }

        /// <summary>
        /// Creates the document, root and Property as needed, then sets type and isEncrypted and
        /// replaces the value; the type follows the runtime type of value, checked in this order:
        /// string, short, int, long, other numbers as decimal, DateTime, bool, then JSON tokens.
        /// </summary>
        public void SetProperty(string key, object value, bool isEncrypted = false)
        {
            var cfgXml = this.ConfigurationXml ?? new XDocument();
            var cfgNode = cfgXml.Element("Configuration");
            if (cfgNode == null)
            {
                cfgNode = new XElement("Configuration");
                cfgXml.Add(cfgNode);
            }
            // An existing Property with this name is reused, so setting a key twice still leaves
            // one element.
            var prop = cfgNode.Elements("Property").FirstOrDefault(p => (string)p.Attribute("name") == key);
            if (prop == null)
            {
                prop = new XElement("Property", new XAttribute("name", key));
                cfgNode.Add(prop);
            }
            var propType = "";

            string uniformValue = null;

            if (value is string)
            {
                uniformValue = (string)value;
                propType = "xs:string";
            }
            else if (value is short)
            {
                uniformValue = ((short)value).ToString();
                propType = "xs:integer";
            }
            else if (value is int)
            {
                uniformValue = ((int)value).ToString();
                propType = "xs:integer";
            }
            else if (value is long)
            {
                uniformValue = ((long)value).ToString();
                propType = "xs:integer";
            }
            else if (value.IsNumber())
            {
                // Values that IsNumber accepts and that no earlier branch matched are stored as
                // decimal text, which GetProperty reads back as decimal.
                uniformValue = Convert.ToDecimal(value).ToString();
                propType = "xs:decimal";
            }
            else if (value is DateTime)
            {
                uniformValue = ((DateTime)value).ToString("o"); //Round-trip format
                propType = "xs:date";
            }
            else if (value is bool)
            {
                uniformValue = ((bool)value).ToString();
                propType = "xs:boolean";
            }
            else if (value is JArray)
            {
                uniformValue = ((JArray)value).ToString();
                propType = "big:JArray";
            }
            else if (value is JToken)
            {
                uniformValue = ((JToken)value).ToString();
                propType = "big:JToken";
            }
            else if (value is JObject)
            {
                uniformValue = ((JObject)value).ToString();
                propType = "big:JObject";
            }

            prop.SetAttributeValue("type", propType);
            // isEncrypted is written on every call, so a plain SetProperty on a key that was
            // encrypted resets the flag to False.
            prop.SetAttributeValue("isEncrypted", isEncrypted.ToString());
            // The value from an earlier set, a single CDATA node, is removed before the new one is
            // added.
            var firstNode = prop.FirstNode;
            if (firstNode != null)
            {
                firstNode.Remove();
            }

            prop.Add(new XCData(uniformValue));

            // Assigning back is what stores the change, because the getter handed out a parsed
            // copy.
            this.ConfigurationXml = cfgXml;
        }

        public void SetEncryptedProperty(string key, string value)
        {
            // If we don't get a value, we exit silently instead of throwing errors on the user.
            if (string.IsNullOrEmpty(value))
                return;

            // Optimization: If the plainTextValue equals the already currently configured value, we can directly exit without encrypting/updating antyhing
            var currentPlainTextValue = this.GetProperty(key)?.ToString();
            if (value == currentPlainTextValue)
                return;

            try
            {
                var valueBytes = Encoding.ASCII.GetBytes(value);
                var encryptedBytes = ProtectedData.Protect(valueBytes, null, DataProtectionScope.LocalMachine);
                // The ciphertext is stored as Base64 text under xs:string with isEncrypted true,
                // the form GetEncryptedProperty reverses.
                var encryptedBase64String = Convert.ToBase64String(encryptedBytes);
                this.SetProperty(key, encryptedBase64String, true);
            }
            catch (Exception ex)
            {
                throw new Exception($"Couldn't set encrypted property '{key}' to datsource (ID={this.DatasourceId}) because an exception occured!", ex);
            }
        }

        /// <summary>
        /// Removes the first Property named key and stores the document; a missing document, root
        /// or property leaves everything unchanged.
        /// </summary>
        public void UnsetProperty(string key)
        {
            var cfgXml = this.ConfigurationXml;
            if (cfgXml == null) return;

            var cfgNode = cfgXml.Element("Configuration");
            if (cfgNode == null) return;

            var prop = cfgNode.Elements("Property").FirstOrDefault(p => (string)p.Attribute("name") == key);
            if (prop == null) return;

            prop.Remove();
            this.ConfigurationXml = cfgXml;
        }

        #endregion

        #region Navigation Properties

        public int DialectId { get; set; }

        [JsonIgnore]
        public Dialect Dialect { get; set; }

        public bool IsDeleted { get; set; }

        #endregion

        /// <summary>
        /// Upper-case provider or type name from technologyLazy, fixed after the first read.
        /// </summary>
        [JsonIgnore, NotMapped]
        public string Technology { get => technologyLazy.Value; }
    }
}
