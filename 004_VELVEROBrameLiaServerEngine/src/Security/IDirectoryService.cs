using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Security
{
    public interface IDirectoryService
    {
        Task<(string Firstname, string Lastname, string Email, string Principalname, string Dn, string Domain)> GetUserInformationAsync(string username);
    }
}
