/*
 * Declares a directory lookup that returns a named tuple of user identity fields for a username.
 */
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Security
{
    public interface IDirectoryService
    {
        Task<(string Id, string Domainname, string LoginName, string Email, string Firstname, string Lastname)> GetUserInformationAsync(string username);
    }
}
