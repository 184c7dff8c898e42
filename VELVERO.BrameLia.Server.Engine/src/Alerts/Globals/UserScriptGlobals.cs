/*
 * Flat copy of a user's six identity and name fields for alert scripts; the User constructor
 * copies each value once, so later reassignments on the User are not seen, and every property
 * stays settable.
 */
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Globals
{
    public class UserScriptGlobals
    {
        /// <summary>
        /// Builds the same shape from raw values without needing a User object.
        /// </summary>
        public UserScriptGlobals(string id, string username, string firstname, string lastname, string fullname, string email)
        {
            Id = id;
            UserName = username;
            Firstname = firstname;
            Lastname = lastname;
            Fullname = fullname;
            Email = email;
        }

        /// <summary>
        /// Reads user without a null check; IssueScriptGlobals checks for null before calling it.
        /// </summary>
        public UserScriptGlobals(User user)
        {
            Id = user.Id;
            UserName = user.UserName;
            Firstname = user.Firstname;
            Lastname = user.Lastname;
            Fullname = user.Fullname;
            Email = user.Email;
        }

        public string Id { get; set; }

        public string UserName { get; set; }

        public string Firstname { get; set; }

        public string Lastname { get; set; }

        public string Fullname { get; set; }

        public string Email { get; set; }
    }
}
