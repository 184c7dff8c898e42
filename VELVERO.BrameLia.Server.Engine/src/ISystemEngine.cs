/*
 * Contract for listing users and reading or writing per-user settings kept as string key-value
 * pairs under a user id.
 */
using VELVERO.BrameLia.Server.Domain;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine
{
    public interface ISystemEngine
    {
        Task<List<User>> GetUsersAsync();

        Task<UserSetting> GetUserSettingAsync(string userId, string key);

        Task<List<UserSetting>> GetUserSettingsAsync(string userId);

        Task<UserSetting> SetUserSettingAsync(string userId, string key, string value);
    }
}
