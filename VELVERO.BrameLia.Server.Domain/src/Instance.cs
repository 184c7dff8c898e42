/*
 * Holds the settings of one instance in dbo.Instances: display details, the frontend URL, and SMTP
 * settings for sending email. The SMTP username and password are stored only as DPAPI ciphertext
 * bound to the local machine, in byte-array columns; the unmapped string properties encrypt on set
 * and decrypt on get. A database moved to another machine therefore keeps the bytes but loses the
 * readable values, which then come back as null with a logged error.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("Instances", Schema = "dbo")]
    public class Instance
    {
        #region Table

        [Key]
        public int InstanceId { get; set; }

        [MaxLength(100), MinLength(0)]
        public string DisplayName { get; set; }

        [MaxLength(25)]
        public string HeaderBgColor { get; set; }

        /// <summary>
        /// The URL the System-Users will access the Frontend-application with.
        /// </summary>
        [MaxLength(100), Required]
        public string FrontendUrl { get; set; }

        #region [REGION] - SMTP Connectivity

        [MaxLength(200)]
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public bool SmtpSSL { get; set; }
        public bool SmtpAuthenticate { get; set; }

        /// <summary>
        /// Holds the ciphertext, which is longer than the text it protects, so the 500 limit
        /// applies to the encrypted bytes.
        /// </summary>
        [MaxLength(500), Column("SmtpUsername")]
        public byte[] SmtpUsernameEncrypted { get; set; }
        [NotMapped]
        public string SmtpUsername
        {
            get
            {
                // No stored bytes means no username, without an attempt to decrypt.
                if (this.SmtpUsernameEncrypted == null) return null;
                try
                {
                    // Fails on any machine other than the one that protected the bytes, or on
                    // corrupted data.
                    var decryptedBytes = ProtectedData.Unprotect(this.SmtpUsernameEncrypted, null, DataProtectionScope.LocalMachine);
                    var decryptedString = Encoding.UTF8.GetString(decryptedBytes);
                    return decryptedString;
                }
                catch(CryptographicException ex)
                {
                    // Logs and returns null, so callers get no value instead of an exception and
                    // the stored bytes stay as they are.
                    Log.Logger.Error(ex, "Cannot decrypt SMTP Username because a CryptographicException occured! Please reset this information in the application settings.");
                    return null;
                }
            }
            set
            {
                // Null, empty or whitespace clears the column rather than encrypting blank text.
                if(string.IsNullOrWhiteSpace(value))
                {
                    this.SmtpUsernameEncrypted = null;
                    return;
                }

                var valueBytes = Encoding.UTF8.GetBytes(value);
                // A new ciphertext is produced on each assignment, and only this machine can
                // decrypt it.
                var encryptedBytes = ProtectedData.Protect(valueBytes, null, DataProtectionScope.LocalMachine);
                this.SmtpUsernameEncrypted = encryptedBytes;
            }
        }

        /// <summary>
        /// Same storage rules as the username: ciphertext only, at most 500 bytes.
        /// </summary>
        [MaxLength(500), Column("SmtpPassword")]
        public byte[] SmtpPasswordEncrypted { get; set; }

        [NotMapped]
        public string SmtpPassword
        {
            get
            {
                if (this.SmtpPasswordEncrypted == null) return null;
                try
                {
                    // As with the username, a different machine or damaged bytes end in the catch
                    // below.
                    var decryptedBytes = ProtectedData.Unprotect(this.SmtpPasswordEncrypted, null, DataProtectionScope.LocalMachine);
                    var decryptedString = Encoding.UTF8.GetString(decryptedBytes);
                    return decryptedString;
                }
                catch (CryptographicException ex)
                {
                    // Returns null after logging, so settings can still be loaded when the
                    // password cannot be read.
                    Log.Logger.Error(ex, "Cannot decrypt SMTP Password because a CryptographicException occured! Please reset this information in the application settings.");
                    return null;
                }
            }
            set
            {
                // Blank input clears the stored password instead of encrypting it.
                if(string.IsNullOrWhiteSpace(value))
                {
                    this.SmtpPasswordEncrypted = null;
                    return;
                }

                var valueBytes = Encoding.UTF8.GetBytes(value);
                // Encrypted with the same machine scope and no extra entropy as the username, so
                // both decrypt under the same conditions.
                var encryptedBytes = ProtectedData.Protect(valueBytes, null, DataProtectionScope.LocalMachine);
                this.SmtpPasswordEncrypted = encryptedBytes;
            }
        }

        [MaxLength(200)]
        public string EmailSenderName { get; set; }
        [MaxLength(200)]
        public string EmailSenderAddress { get; set; }

        #endregion

        #endregion
    }
}
