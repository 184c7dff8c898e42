/*
 * Reads users and per-user key/value settings through the injected Entity Framework Core
 * DomainContext, and writes settings back. SetUserSettingAsync builds on GetUserSettingAsync: it
 * first looks up the existing row, then adds, updates or removes it depending on the given value,
 * and persists the result with a single SaveChangesAsync call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace VELVERO.BrameLia.Server.Engine
{
    public class SystemEngine : ISystemEngine
    {
        private readonly DomainContext domainContext;
        private readonly ILogger logger;

        public SystemEngine(ILogger logger, DomainContext domainContext)
        {
            this.logger = logger;
            this.domainContext = domainContext;
        }

        public async Task<List<User>> GetUsersAsync()
        {
            return await domainContext.Users.ToListAsync();
        }

        public async Task<List<UserSetting>> GetUserSettingsAsync(string userId)
        {
            return await domainContext.UserSettings.Where(us => us.UserId.Equals(userId)).ToListAsync();
        }

        public async Task<UserSetting> GetUserSettingAsync(string userId, string key)
        {
            // Returns null when no row matches; if several rows share the user and key, one of
            // them is returned with no ordering applied.
            return await domainContext.UserSettings.Where(us => us.UserId.Equals(userId) && us.Key.Equals(key))
                .FirstOrDefaultAsync();
        }

        public async Task<UserSetting> SetUserSettingAsync(string userId, string key, string value)
        {
            var setting = await GetUserSettingAsync(userId, key);
            if (setting == null)
            {
                // A null value means delete, but with no stored row there is nothing to remove, so
                // it returns null without saving.
                if (value == null)
                {
                    return null;
                }
                setting = new UserSetting
                {
                    UserId = userId,
                    Key = key,
                    Value = value
                };
                // Add only queues the insert; the row is written by SaveChangesAsync below.
                domainContext.Add(setting);
            }
            else
            {
                if (value == null)
                {
                    // The removed setting object is still returned to the caller, not null.
                    domainContext.UserSettings.Remove(setting);
                }
                else
                {
                    setting.Value = value;
                }
            }

            // Persists every pending change tracked by the context, not only this setting.
            await domainContext.SaveChangesAsync();
            return setting;
        }
    }
}
