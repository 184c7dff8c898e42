/*
 * Builds a display name for a user. First and last name are joined by a single space, and either
 * is skipped when null or whitespace. When both are missing it falls back to the user name, and a
 * null user yields null.
 */
using VELVERO.BrameLia.Server.Domain;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Helpers
{
    public class FormattingHelper : IFormattingHelper
    {
        public string FormatUserFullname(User user)
        {
            if (user == null)
            {
                return null;
            }

            List<string> parts = new List<string>();

            if (!string.IsNullOrWhiteSpace(user.Firstname))
            {
                parts.Add(user.Firstname);
            }

            if (!string.IsNullOrWhiteSpace(user.Lastname))
            {
                parts.Add(user.Lastname);
            }

            if (parts.Count > 0)
            {
                return string.Join(" ", parts);
            }
            else
            {
                return user.UserName;
            }
        }
    }
}
