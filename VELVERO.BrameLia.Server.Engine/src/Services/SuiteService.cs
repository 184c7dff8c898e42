/*
 * Manages test suites and their cron schedulings in the database through one DomainContext, and
 * each change is saved straight away. Suites are looked up by numeric id, global id or name, can
 * optionally load their schedulings, and either throw NotExistsException or return null. Suite
 * names are trimmed and must be unique. Within one suite, no two schedulings may share a cron
 * expression, compared case-insensitively. Creating, updating or deleting a scheduling sends a
 * message through the messenger only after the save has finished.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Common.Messaging;
using VELVERO.BrameLia.Common.Time;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Messages;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace VELVERO.BrameLia.Server.Engine.Services
{
    public class SuiteService : ISuiteService
    {
        private readonly ILogger logger;
        /// <summary>
        /// Every method reads and changes this one context, and SaveChangesAsync writes whatever
        /// entities it is tracking at that moment.
        /// </summary>
        private DomainContext domainContext;
        private readonly TimeZoneService timeZoneService;
        private readonly IMessenger messenger;

        public SuiteService(ILogger logger, DomainContext domainContext, TimeZoneService timeZoneService, IMessenger messenger)
        {
            this.logger = logger;
            this.domainContext = domainContext;
            this.timeZoneService = timeZoneService;
            this.messenger = messenger;
        }


        /// <summary>
        /// The query runs synchronously and is wrapped in an already completed task. With
        /// includeSchedulings set, each suite comes back with its Schedulings collection loaded.
        /// </summary>
        public Task<System.Collections.Generic.List<Suite>> GetAllSuitesAsync(bool includeSchedulings = false)
        {
	        if (includeSchedulings)
		        return Task.FromResult(domainContext.Suites.Include(s => s.Schedulings).ToList());

            return Task.FromResult(domainContext.Suites.ToList());
        }

        /// <summary>
        /// When throwOnError is false, a missing suite yields a null result instead of
        /// NotExistsException. The global id and name lookups below follow the same pattern.
        /// </summary>
        public Task<Suite> GetSuiteByIdAsync(int suiteId, bool includeSchedulings = false, bool throwOnError = true)
        {
            Suite result = null;
			if (includeSchedulings)
				result = domainContext.Suites.Include(s => s.Schedulings).FirstOrDefault(ds => ds.SuiteId.Equals(suiteId));
			else
				result = domainContext.Suites.FirstOrDefault(ds => ds.SuiteId.Equals(suiteId));

            if (result == null && throwOnError)
                throw new NotExistsException();

            return Task.FromResult(result);
        }

        public Task<Suite> GetSuiteByGlobalIdAsync(string globalId, bool includeSchedulings = false, bool throwOnError = true)
        {
	        Suite result = null;
	        if (includeSchedulings)
		        result = domainContext.Suites.Include(s => s.Schedulings).FirstOrDefault(ds => ds.GlobalId.Equals(globalId));
	        else
		        result = domainContext.Suites.FirstOrDefault(ds => ds.GlobalId.Equals(globalId));

	        if (result == null && throwOnError)
		        throw new NotExistsException();

	        return Task.FromResult(result);
        }

        /// <summary>
        /// The name is compared exactly as passed. Stored names are trimmed on create and update,
        /// so " Alpha" does not find a suite saved as "Alpha".
        /// </summary>
        public Task<Suite> GetSuiteByNameAsync(string name, bool includeSchedulings = false, bool throwOnError = true)
        {
            Suite result = null;
	        if (includeSchedulings)
		        result = domainContext.Suites.Include(s => s.Schedulings).FirstOrDefault(ds => ds.Name.Equals(name));
	        else
		        result = domainContext.Suites.FirstOrDefault(ds => ds.Name.Equals(name));

            if (result == null && throwOnError)
                throw new NotExistsException();

            return Task.FromResult(result);
        }

        /// <summary>
        /// Creates the suite with no global id and a default control script that runs
        /// ExecuteActiveTests.
        /// </summary>
        public Task<Suite> CreateSuiteAsync(string name, string description)
        {
            return this.CreateSuiteAsync(name, null, description, "// Execute all active tests of the suite\r\nExecuteActiveTests();");
        }

        public Task<Suite> CreateSuiteAsync(string name, string description, string controlScript)
        {
            return this.CreateSuiteAsync(name, null, description, controlScript);
        }

		/// <summary>
		/// Throws ArgumentNullException for a null or blank name and AlreadyExistsException for a
		/// duplicate name. A null description is stored as empty, and CreatedAt is set in UTC.
		/// </summary>
		public async Task<Suite> CreateSuiteAsync(string name, string globalId, string description, string controlScript)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            // Trimming happens before the uniqueness count, so " Alpha " collides with an existing
            // "Alpha".
            name = name.Trim();
            int result = this.domainContext.Suites.Count(s => s.Name.Equals(name));
            if (result > 0)
                throw new AlreadyExistsException();


            var suite = new Suite
            {
                Name = name.Trim(),
                GlobalId = globalId,
                Description = (description ?? "").Trim(),
                ControlScript = controlScript,
                CreatedAt = DateTime.UtcNow
            };

            domainContext.Suites.Add(suite);
            await domainContext.SaveChangesAsync();

            return suite;
        }

		public async Task<Suite> UpdateSuiteAsync(int suiteId, string name, string description, string controlScript, string globalId = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            name = name.Trim();
            // The suite being updated is left out of the count, so saving a suite under its own
            // name passes.
            int result = this.domainContext.Suites.Count(s => s.Name.Equals(name) && !s.SuiteId.Equals(suiteId));
            if (result > 0)
                throw new AlreadyExistsException();


			// The name conflict is checked before existence, so a missing suite whose new name is
			// taken reports AlreadyExistsException.
			var suite = this.domainContext.Suites.FirstOrDefault(s => s.SuiteId.Equals(suiteId));
			if(suite == null)
				throw new NotExistsException();

            suite.Name = name.Trim();
            suite.Description = (description ?? "").Trim();
            suite.ControlScript = controlScript;

            // A null or blank globalId keeps the stored one, so this method can set a global id
            // but never clear it.
            if (!string.IsNullOrWhiteSpace(globalId))
            {
	            suite.GlobalId = globalId;
            }

			await this.domainContext.SaveChangesAsync();

            return suite;
        }

        public async Task DeleteSuiteAsync(int suiteId)
        {
            Suite suite = this.domainContext.Suites.FirstOrDefault(s => s.SuiteId.Equals(suiteId));
            if (suite == null)
                throw new NotExistsException();
            
            // The SuiteTests links are removed in the same SaveChangesAsync call as the suite.
            var suiteTests = this.domainContext.SuiteTests.Where(st => st.SuiteId.Equals(suiteId)).ToList();
            if (suiteTests.Count > 0)
                this.domainContext.RemoveRange(suiteTests); 

            this.domainContext.Suites.Remove(suite);
            await domainContext.SaveChangesAsync();
        }

        /// <summary>
        /// Validation order is: blank time zone, invalid cron expression, then a missing suite
        /// (NotExistsException, because throwOnError defaults to true). After that come a duplicate
        /// cron and finally a time zone with no Windows equivalent.
        /// </summary>
        public async Task<SuiteScheduling> CreateSuiteSchedulingAsync(int suiteId, string name, string description, string cronExpression, string timeZoneIanaId)
        {
           if(string.IsNullOrWhiteSpace(timeZoneIanaId))
               throw new ArgumentNullException(nameof(timeZoneIanaId));
           if (!Quartz.CronExpression.IsValidExpression(cronExpression))
               throw new ArgumentException("The CRON expression '" + cronExpression + "' is invalid!", nameof(cronExpression));
   
	        var suite = await this.GetSuiteByIdAsync(suiteId, true);
            // This checks the schedulings loaded together with the suite. A cron that differs only
            // in letter case counts as a duplicate.
            if(suite.Schedulings.Any(s => s.CronExpression.Equals(cronExpression, StringComparison.InvariantCultureIgnoreCase)))
                throw new AlreadyExistsException("Another scheduling with the same CRON expression already exists!");

            // A null result means no Windows zone matches. The IANA and Windows ids are both
            // stored on the scheduling.
            string timeZoneWindowsId = timeZoneService.IanaToWindows(timeZoneIanaId);

            if(timeZoneWindowsId == null)
                throw new ArgumentException("Couldn't find the windows timezone corresponding to the IANA timezone " + timeZoneIanaId + "!", nameof(timeZoneIanaId));


            // New schedulings always start active.
            var scheduling = new SuiteScheduling
            {
                SuiteId = suiteId,
                Name = name,
                Description = description,
                IsActive = true,
                CronExpression = cronExpression,
                TimeZoneIanaId = timeZoneIanaId,
                TimeZoneWindowsId = timeZoneWindowsId
            };

            this.domainContext.Add(scheduling);
            await this.domainContext.SaveChangesAsync();

            // The ids are read after the save, so the message carries the stored
            // SuiteSchedulingId.
            this.messenger.Send(new SuiteSchedulingCreated { SuiteId = scheduling.SuiteId, SuiteSchedulingId = scheduling.SuiteSchedulingId });
	        return scheduling;
        }

        public async Task<SuiteScheduling> GetSuiteSchedulingByIdAsync(int suiteSchedulingId, bool throwOnError = true)
        {
            var scheduling = await domainContext.SuiteSchedulings.FirstOrDefaultAsync(ds => ds.SuiteSchedulingId.Equals(suiteSchedulingId));

            if (scheduling == null && throwOnError)
                throw new NotExistsException();

            return scheduling;
        }

		/// <summary>
		/// Checks run in this order: the scheduling must exist, the cron must be valid, the cron
		/// must not be used by another scheduling of the same suite, and the time zone must map to
		/// a Windows id.
		/// </summary>
		public async Task<SuiteScheduling> UpdateSuiteSchedulingAsync(int suiteSchedulingId, string name, string description, string cronExpression, string timeZoneIanaId, bool isActive)
        {
			var scheduling = await this.GetSuiteSchedulingByIdAsync(suiteSchedulingId);
			if (!Quartz.CronExpression.IsValidExpression(cronExpression))
				throw new ArgumentException("The CRON expression '" + cronExpression + "' is invalid!", nameof(cronExpression));

			// The scheduling itself is excluded, so keeping its current cron passes. Lower-casing
			// both sides gives a case-insensitive match inside the query.
			var cronExists = this.domainContext.SuiteSchedulings.Any(s => s.SuiteId.Equals(scheduling.SuiteId) && s.SuiteSchedulingId != scheduling.SuiteSchedulingId && s.CronExpression.ToLower() == cronExpression.ToLower());
			if (cronExists)
				throw new AlreadyExistsException("Another scheduling with the same CRON expression already exists!");

			string timeZoneWindowsId = timeZoneService.IanaToWindows(timeZoneIanaId);
			if (timeZoneWindowsId == null)
				throw new ArgumentException("Couldn't find the windows timezone corresponding to the IANA timezone " + timeZoneIanaId + "!", nameof(timeZoneIanaId));
			
	        // Old values are compared before the assignments below overwrite them. For example,
	        // toggling only isActive yields a list holding just "IsActive".
	        System.Collections.Generic.List<string> changedProperties = new System.Collections.Generic.List<string>(); 
	        if (scheduling.Name != name)
		        changedProperties.Add("Name");
	        if (scheduling.Description != description)
		        changedProperties.Add("Description");
	        if (scheduling.CronExpression != cronExpression)
		        changedProperties.Add("CronExpression");
	        if (scheduling.TimeZoneIanaId != timeZoneIanaId)
		        changedProperties.Add("CronExpression");
	        if (scheduling.TimeZoneWindowsId != timeZoneWindowsId)
		        changedProperties.Add("CronExpression");
	        if (scheduling.IsActive != isActive)
		        changedProperties.Add("IsActive");

            // Every field is written, including unchanged ones. The changed list above records
            // which ones actually differ.
            scheduling.Name = name;
            scheduling.Description = description;
            scheduling.CronExpression = cronExpression;
            scheduling.TimeZoneIanaId = timeZoneIanaId;
            scheduling.TimeZoneWindowsId = timeZoneWindowsId;
            scheduling.IsActive = isActive;

			await this.domainContext.SaveChangesAsync();

	        // The message is sent only once the save has completed, so listeners read the stored
	        // state.
	        this.messenger.Send(new SuiteSchedulingChanged { SuiteId = scheduling.SuiteId, SuiteSchedulingId = scheduling.SuiteSchedulingId, ChangedProperties = changedProperties});
			return scheduling;
        }

        public async Task DeleteSuiteSchedulingAsync(int suiteSchedulingId)
        {
			// A missing scheduling throws NotExistsException before anything is removed.
			var scheduling = await this.GetSuiteSchedulingByIdAsync(suiteSchedulingId);

			this.domainContext.SuiteSchedulings.Remove(scheduling);
			await this.domainContext.SaveChangesAsync();

			// The removed entity still holds its ids, so the message can carry them after the
			// save.
			this.messenger.Send(new SuiteSchedulingDeleted { SuiteId = scheduling.SuiteId, SuiteSchedulingId = scheduling.SuiteSchedulingId });
		}
    }
}
