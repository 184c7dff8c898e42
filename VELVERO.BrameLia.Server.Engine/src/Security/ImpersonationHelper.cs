/*
 * Creates an impersonation from a datasource's configured domain, user and password, returning
 * null when the IMPERSONATION.ACTIVE property is absent or false. Each of the three values may
 * hold {{name}} placeholders, which applyParameters fills from the caller's dictionary, matching
 * names case-insensitively. The resulting credentials go to Impersonation.LogonUser with the
 * NewCredentials logon type.
 */
using VELVERO.BrameLia.Common.Security;
using VELVERO.BrameLia.Server.Domain;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VELVERO.BrameLia.Server.Engine.Security
{
    public class ImpersonationHelper
    {
        public static Impersonation Impersonate(Datasource datasource, Dictionary<string, object> parameters)
        {
            Impersonation activeImpersonation = null;
            // The flag must be present and true; otherwise no credential properties are read and
            // null is returned.
            if (datasource.GetProperty("IMPERSONATION.ACTIVE") != null && (bool)datasource.GetProperty("IMPERSONATION.ACTIVE"))
            {

                // A missing domain, user or password throws, naming the datasource, before any
                // logon is attempted.
                var domain = (datasource.GetProperty("IMPERSONATION.DOMAIN")?.ToString()) ?? throw new Exception($"The impersonation-domain of the datasource '{datasource.Name}' is empty.");
                var username = (datasource.GetProperty("IMPERSONATION.USER")?.ToString()) ?? throw new Exception($"The impersonation-username of the datasource '{datasource.Name}' is empty.");
                var password = (datasource.GetEncryptedProperty("IMPERSONATION.PASSWORD")?.ToString()) ?? throw new Exception($"The impersonation-password of the datasource '{datasource.Name}' is empty.");

                // set properties dynamically
                if (parameters != null && parameters.Count > 0)
                {
                    // Skipped for a null or empty dictionary, so placeholders then reach the logon
                    // unchanged.
                    domain = applyParameters(domain, parameters);
                    username = applyParameters(username, parameters);
                    password = applyParameters(password, parameters);
                }

                // impersonate the identity
                activeImpersonation = Impersonation.LogonUser(domain, username, password, LogonType.NewCredentials);
            }

            return activeImpersonation;
        }

        private static string applyParameters(string templateString, Dictionary<string, object> parameters)
        {
            Regex parameterRegex = new Regex(@"{{\s*([^}]+)\s*}}", RegexOptions.Compiled);
            var m = parameterRegex.Match(templateString);
            while (m.Success)
            {
                // The key is the whole match without braces and surrounding spaces, so "{{ Tenant
                // }}" yields "Tenant".
                string key = m.Groups[0].Value.Replace("{{", "").Replace("}}", "").Trim();
                int next = m.Index + m.Length;

                foreach (var p in parameters.Keys)
                {
                    if (p.Equals(key, StringComparison.InvariantCultureIgnoreCase))
                    {
                        var value = parameters[p].ToString();
                        templateString = templateString.Substring(0, m.Index)
                            + value
                            + templateString.Substring(m.Index + m.Length);
                        // Scanning resumes after the inserted value, so braces inside a value are
                        // not expanded; e.g. "{{u}}@x" with u="bob" gives "bob@x" and resumes at
                        // index 3.
                        next = m.Index + value.Length;
                        break;
                    }
                }
                // An unknown placeholder stays as written, and scanning resumes past it.
                m = parameterRegex.Match(templateString, next);
            }

            return templateString;
        }
    }
}
