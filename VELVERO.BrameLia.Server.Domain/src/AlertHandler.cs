/*
 * Maps one handler of an alert in dbo.AlertHandlers, keeping its settings in an xml column as a
 * Configuration document of named child elements. ConfigurationXml parses the stored string on
 * every read and turns a document back into a string on every write. SetProperty and GetProperty
 * read and change single elements through it, while the Protected pair wraps them with
 * machine-bound DPAPI encryption and Base64 text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("AlertHandlers", Schema = "dbo")]
    public class AlertHandler
    {
        #region Table

        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int AlertHandlerId { get; set; }
        public int AlertId { get; set; }
        public Alert Alert { get; set; }

        [Required, MaxLength(200)]
        public string HandlerType { get; set; }

        [Column("Configuration", TypeName ="xml")]
        public string ConfigurationXmlString { get; set; }

        /// <summary>
        /// A fresh XDocument is built on each read, so edits to it are kept only if it is assigned
        /// back, as SetProperty does.
        /// </summary>
        [NotMapped]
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
        /// Starts from an empty Configuration root when nothing is stored, takes the first element
        /// of that name at any depth, removes it for null or else creates it under the root and
        /// sets its text, then saves the whole document.
        /// </summary>
        public void SetProperty(string name, string value)
        {
            var xDoc = this.ConfigurationXml;
            if (xDoc == null)
            {
                xDoc = new XDocument(new XElement("Configuration"));
            }

            var xProp = xDoc.Descendants(XName.Get(name)).FirstOrDefault();

            if (value == null)
            {
                if (xProp != null)
                    xProp.Remove();
            }
            else
            {
                if(xProp == null)
                {
                    xProp = new XElement(XName.Get(name));
                    xDoc.Root.Add(xProp);
                }
                xProp.Value = value;
            }

            this.ConfigurationXml = xDoc;
        }

        /// <summary>
        /// Blank input removes the element; otherwise the UTF-8 bytes are encrypted for this
        /// machine and stored as Base64, so another machine cannot read them back.
        /// </summary>
        public void SetPropertyProtected(string name, string value)
        {
            if(string.IsNullOrWhiteSpace(value))
            {
                this.SetProperty(name, null);
                return;
            }

            var valueBytes = Encoding.UTF8.GetBytes(value);
            var encryptedBytes = ProtectedData.Protect(valueBytes, null, DataProtectionScope.LocalMachine);
            var encryptedString = Convert.ToBase64String(encryptedBytes);
            this.SetProperty(name, encryptedString);
        }

        public string GetProperty(string name, string defaultValue)
        {
            var xDoc = this.ConfigurationXml;
            if (xDoc != null)
            {
                var xValue = xDoc.Descendants(XName.Get(name)).FirstOrDefault();
                var retVal = xValue?.Value;
                // An element that exists but is empty gives an empty string, not the default.
                return retVal ?? defaultValue;
            }
            return defaultValue;
        }

        /// <summary>
        /// Only a missing element gives the default; bad Base64 or data protected on another
        /// machine throws, as nothing here catches it.
        /// </summary>
        public string GetPropertyProtected(string name, string defaultValue)
        {
            var encryptedString = this.GetProperty(name, null);
            if (encryptedString == null) return defaultValue;

            var encryptedBytes = Convert.FromBase64String(encryptedString);
            var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.LocalMachine);
            var decryptedString = Encoding.UTF8.GetString(decryptedBytes);
            return decryptedString;
        }

    }
}
