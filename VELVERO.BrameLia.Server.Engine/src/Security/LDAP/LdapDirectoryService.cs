using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Engine.Exceptions;

namespace VELVERO.BrameLia.Server.Engine.Security.LDAP
{
    using Domain = System.DirectoryServices.ActiveDirectory.Domain;

    public class LdapDirectoryService : IDirectoryService
    {
        private readonly Serilog.ILogger _logger;

        public LdapDirectoryService(Serilog.ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Gets the information of a user from the LDAP directorx.
        /// </summary>
        /// <param name="loginname">The login name.</param>
        public Task<(string Id, string Domainname, string LoginName, string Email, string Firstname, string Lastname)>
            GetUserInformationAsync(string loginname)
        {
            _logger.Debug("Getting user information from LDAP for loginname {LoginName}", loginname);

            try
            {
                // Accepted forms: "abc@xyz" gives ("xyz", "abc"), "xyz\abc" gives ("xyz", "abc"),
                // and a bare "abc" gets the NetBIOS name of the current domain.
                var (domain, username) = parseLoginname(loginname);

                try
                {
                    // This only checks that the current domain can be resolved; the Domain object
                    // is disposed straight away and its name is only logged. Any failure is
                    // wrapped and reaches the generic catch below, where it is logged and
                    // rethrown.
                    using (var d = Domain.GetCurrentDomain())
                    {
                        _logger.Verbose("AD-Domain {Domain} found", d.Name);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("An exception occured while getting the current domain!", ex);
                }

                using (var searchRoot = new DirectoryEntry("LDAP://" + domain))
                using (var searcher = new DirectorySearcher(searchRoot))
                {
                    // Escaping keeps characters such as '*' or '(' in the user name from changing
                    // the meaning of the filter; objectCategory=person restricts matches to person
                    // objects.
                    searcher.Filter = "(&(objectCategory=person)(sAMAccountName=" + escapeLdapFilterValue(username) + "))";
                    var result = searcher.FindOne();

                    // FindOne returns null when nothing matches, and that case becomes a
                    // NotExistsException.
                    if (result == null)
                    {
                        _logger.Debug("A user with the username {LoginName} couldn't be found in the LDAP-directory!",
                            loginname);
                        _logger.Verbose("The following LDAP-filter was used to find the user: {Filter}", searcher.Filter);
                        throw new NotExistsException(
                            $"A user with the username {loginname} couldn't be found in the LDAP-directory!");
                    }

                    using (var entry = result.GetDirectoryEntry())
                    {
                        // objectGUID is read as raw bytes and formatted with "n", which gives 32
                        // hex digits without hyphens.
                        var id = new Guid(getPropertyBytes(entry, "objectGUID")).ToString("n");
                        var email = getPropertyString(entry, "mail");
                        var firstname = getPropertyString(entry, "givenname");
                        var lastname = getPropertyString(entry, "sn");
                        username = domain + "\\" + username;

                        var ret = (id, domain, username, email, firstname, lastname);
                        _logger.Verbose("The user was found (objectGUID={Id}, Domainname={Domainname}, Username={Username}, Email={Email}, Firstname={Firstname}, Lastname={Lastname})",
                            id, domain, username, email, firstname, lastname);
                        // All the work runs synchronously, so the result is an already completed
                        // task, and exceptions reach the caller directly instead of through the
                        // task.
                        return Task.FromResult(ret);
                    }
                }
            }
            catch (NotExistsException)
            {
                // A missing user is rethrown without an Error entry; it has already been logged at
                // Debug level above.
                throw;
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occured while getting user information from LDAP.");
                throw;
            }
        }

        /// <summary>
        /// Parses the loginname. It will be returned as domainname and username.
        /// </summary>
        /// <param name="loginname">The login name.</param>
        /// <exception cref="VELVERO.BrameLia.Server.Engine.Exceptions.NotExistsException"></exception>
        /// <exception cref="Exception"></exception>
        private (string domain, string username) parseLoginname(string loginname)
        {
            //The loginname has the following form: username@domain.com
            if (loginname.Contains("@"))
            {
                // The part after '@' is used unchanged as the domain, and therefore as the LDAP
                // host for the search.
                var tokens = loginname.Split('@');
                return (tokens[1], tokens[0]);
            }

            //The loginname has the following form: domain\username
            if (loginname.Contains("\\"))
            {
                var tokens = loginname.Split('\\');
                return (tokens[0], tokens[1]);
            }

            //The loginname has just the username, so get the current domain
            var domain = Domain.GetCurrentDomain();
            // The DNS name of the current domain is converted to its NetBIOS name, which then
            // serves both as the LDAP host and as the prefix of the returned login name.
            var netbios = getNetbiosDomainName(domain.Name);
            return (netbios, loginname);
        }

        /// <summary>
        /// Return the menber which is equal to the NETBIOS name of the domain.
        /// </summary>
        /// <param name="dnsDomainName"></param>
        /// <returns></returns>
        private string getNetbiosDomainName(string dnsDomainName)
        {
            var result = string.Empty;

            string configurationNamingContext;
            using (var rootDSE = new DirectoryEntry("LDAP://RootDSE"))
            {
                // configurationNamingContext on the root DSE gives the distinguished name of the
                // configuration partition, under which CN=Partitions holds the crossRef objects.
                configurationNamingContext = rootDSE.Properties["configurationNamingContext"][0].ToString();
            }

            using (var partitions = new DirectoryEntry("LDAP://cn=Partitions," + configurationNamingContext))
            using (var searcher = new DirectorySearcher(partitions))
            {
                // OneLevel searches only the direct children of CN=Partitions; the filter picks
                // the crossRef whose dnsRoot equals the given DNS name and which has a NetBIOS
                // name.
                searcher.SearchScope = SearchScope.OneLevel;
                searcher.PropertiesToLoad.Add("netbiosname");
                searcher.Filter = string.Format("(&(objectcategory=Crossref)(dnsRoot={0})(netBIOSName=*))", dnsDomainName);

                var searchResult = searcher.FindOne();

                // If no crossRef matches, the initial empty result is returned unchanged.
                if (searchResult != null)
                {
                    result = searchResult.Properties["netbiosname"][0].ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Escapes the characters that have special meaning in LDAP search filters as a backslash
        /// plus two hex digits, e.g. "a*b(" becomes "a\2ab\28"; null or empty input is returned
        /// unchanged.
        /// </summary>
        private static string escapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var sb = new StringBuilder();
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        sb.Append("\\5c");
                        break;
                    case '*':
                        sb.Append("\\2a");
                        break;
                    case '(':
                        sb.Append("\\28");
                        break;
                    case ')':
                        sb.Append("\\29");
                        break;
                    case '\0':
                        sb.Append("\\00");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }

            return sb.ToString();
        }

        private string getPropertyString(DirectoryEntry entry, string propName)
        {
            string value = null;

            // Both a missing attribute and an attribute without a value return null; only the
            // Verbose log tells the two cases apart.
            if (entry.Properties.Contains(propName))
            {
                var prop = entry.Properties[propName];
                if (prop != null && prop.Value != null)
                {
                    value = prop.Value.ToString();
                }
                else
                {
                    _logger.Verbose("The directory entry has no value in the property {PropName}.", propName);
                }
            }
            else
            {
                _logger.Verbose("The directory entry has no property {PropName}.", propName);
            }

            return value;
        }

        private byte[] getPropertyBytes(DirectoryEntry entry, string propName)
        {
            byte[] value = null;

            if (entry.Properties.Contains(propName))
            {
                var prop = entry.Properties[propName];
                if (prop != null && prop.Value != null)
                {
                    // The value is cast directly to byte[], which suits binary attributes such as
                    // objectGUID.
                    value = (byte[])prop.Value;
                }
                else
                {
                    _logger.Verbose("The directory entry has no value in the property {PropName}.", propName);
                }
            }
            else
            {
                _logger.Verbose("The directory entry has no property {PropName}.", propName);
            }

            return value;
        }
    }
}
