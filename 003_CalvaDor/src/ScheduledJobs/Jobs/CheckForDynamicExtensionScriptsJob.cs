/*
 * Copies dynamic-extension script settings fetched from the dynamic extensions service into the
 * local configuration store when they differ from what is stored. Trigger records whether the
 * check got settings, and GetNextRunTime uses that flag to pick a longer interval after success
 * and a shorter one otherwise.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.DynamicExtensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Util;
using Serilog;
using Octopus.Time;
using Newtonsoft.Json;

namespace CalvaDor.ScheduledJobs.Jobs
{
    class CheckForDynamicExtensionScriptsJob : IOnePerClusterJob
    {
        private readonly IDynamicExtensionsScriptsConfigurationStore dynamicExtensionsScriptsConfigurationStore;
        private readonly IDynamicExtensionsService dynamicExtensionsService;
        private readonly IRandomConstant randomConstant;
        private readonly ILogger logger;
        /// <summary>
        /// Starts false, so the first rescheduling uses the one-hour base. If the check throws, the
        /// assignment in Trigger does not happen and the previous value stays.
        /// </summary>
        private bool lastRunSucceeded;
        private readonly IClock clock;

        public CheckForDynamicExtensionScriptsJob(
            IDynamicExtensionsScriptsConfigurationStore dynamicExtensionsScriptsConfigurationStore,
            IDynamicExtensionsService dynamicExtensionsService,
            IRandomConstant randomConstant,
            ILogger logger,
            IClock clock)
        {
            this.dynamicExtensionsScriptsConfigurationStore = dynamicExtensionsScriptsConfigurationStore;
            this.dynamicExtensionsService = dynamicExtensionsService;
            this.randomConstant = randomConstant;
            this.logger = logger;
            this.clock = clock;
        }

        public DateTimeOffset GetNextRunTime()
        {
            var delay = lastRunSucceeded ? TimeSpan.FromHours(4) : TimeSpan.FromHours(1);

            // Adds the seconds returned by randomConstant.Get(-3600, 3600). If that value lies
            // between its arguments, a success reschedules 3 to 5 hours out and a failure 0 to 2
            // hours out.
            delay += TimeSpan.FromSeconds(randomConstant.Get(-3600, 3600));

            return clock.GetLocalTime() + delay;
        }

        public async Task Trigger(CancellationToken cancellationToken)
        {
            lastRunSucceeded = await CheckForDynamicExtensions(cancellationToken);
        }

        private async Task<bool> CheckForDynamicExtensions(CancellationToken cancellationToken)
        {
            var daldefenDynamicExtensionsSettings = await dynamicExtensionsService.GetDynamicExtensionsSettingsFromOctofront(cancellationToken);

            // A null result counts as a failed run, so the next check comes on the shorter
            // interval.
            if (daldefenDynamicExtensionsSettings is null)
            {
                //No settings to merge
                return false;
            }

            var daldefenSerializedunnelSettings = JsonConvert.SerializeObject(daldefenDynamicExtensionsSettings);

            var currentDynamicExtensionsSettings = JsonConvert.SerializeObject(dynamicExtensionsScriptsConfigurationStore.GetSettings());

            // Equality here means identical JSON text from Newtonsoft, not a member-by-member
            // comparison of the objects. A match still counts as success.
            if (daldefenSerializedunnelSettings.Equals(currentDynamicExtensionsSettings))
            {
                // No differences
                return true;
            }

            // The store is written and the change logged only when the serialized text differs.
            dynamicExtensionsScriptsConfigurationStore.SetSettings(daldefenDynamicExtensionsSettings);

            logger.Information("Dynamic extensions setting set to: {SerializedSettings}", daldefenSerializedunnelSettings);

            return true;
        }
    }
}
