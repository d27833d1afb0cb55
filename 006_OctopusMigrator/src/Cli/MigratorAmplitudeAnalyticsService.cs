/*
 * Builds and sends one behavioural-telemetry event recording that a migrator command ran.
 * PostCommandUsageEvent wraps the command name in a MigratorExecutedAnalyticsEvent and converts it
 * to an Amplitude event through the instance-scoped anonymizer. It then batches that event, adds
 * installation, licence, hosting, product and version user properties, and starts the HTTP post
 * without awaiting it. The pending task is returned inside a
 * MigratorAmplitudeAnalyticsServiceCommand, so the caller decides when to wait. Failures from the
 * post itself are swallowed.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Config;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using Octopus.Core.Http;
using Octopus.Core.Properties;
using Octopus.Time;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

namespace Octopus.Migrator.Cli
{
    public class MigratorAmplitudeAnalyticsService
    {
        readonly IBehaviouralTelemetryConfigurationStore behaviouralTelemetryConfigurationStore;
        readonly IOctopusHttpClientFactory octopusHttpClientFactory;
        readonly IInstanceScopedStringAnonymizer instanceScopedStringAnonymizer;
        readonly ILicenseChecker licenseChecker;
        readonly IInstallationIdProvider installationIdProvider;
        readonly IClock clock;
        readonly IDebugBehaviouralTelemetryConfiguration debugConfiguration;
        readonly IPAddress nonLocationSpecificIpAddress = IPAddress.Parse("0.0.0.0");

        public MigratorAmplitudeAnalyticsService(IBehaviouralTelemetryConfigurationStore behaviouralTelemetryConfigurationStore,
            IOctopusHttpClientFactory octopusHttpClientFactory,
            IInstanceScopedStringAnonymizer instanceScopedStringAnonymizer,
            ILicenseChecker licenseChecker,
            IInstallationIdProvider installationIdProvider,
            IClock clock,
            IDebugBehaviouralTelemetryConfiguration debugConfiguration)
        {
            this.behaviouralTelemetryConfigurationStore = behaviouralTelemetryConfigurationStore;
            this.octopusHttpClientFactory = octopusHttpClientFactory;
            this.instanceScopedStringAnonymizer = instanceScopedStringAnonymizer;
            this.licenseChecker = licenseChecker;
            this.installationIdProvider = installationIdProvider;
            this.clock = clock;
            this.debugConfiguration = debugConfiguration;
        }
        
        string TelemetryServiceAddress => behaviouralTelemetryConfigurationStore.GetEndpoint();
        bool IsDebugEnabled => debugConfiguration.IsDebugEnabled;

        /// <summary>
        /// Errors from building the event or reading the licence are thrown here. The send runs as
        /// a task that the returned command waits on when disposed.
        /// </summary>
        public MigratorAmplitudeAnalyticsServiceCommand PostCommandUsageEvent(string commandName, CancellationToken cancellationToken)
        {
            var analyticsEvent = AmplitudeAnalyticsEvent.CreateFromSystemEvent(
                new MigratorExecutedAnalyticsEvent(commandName, clock.GetUtcTime()), instanceScopedStringAnonymizer);
            
            // The clock is read again for the batch timestamp, so it can differ slightly from the
            // event's own time.
            var eventBatch = AmplitudeEventBatchPayload.CreateFromBackendEvents(clock.GetUtcTime(), [analyticsEvent]);
            AddCommonUserProperties(eventBatch);
            
            var postTask = SendBatch(eventBatch, nonLocationSpecificIpAddress, cancellationToken);
            
            return new MigratorAmplitudeAnalyticsServiceCommand(postTask);
        }
        

        async Task SendBatch(AmplitudeEventBatchPayload eventBatch, IPAddress forwardedForIpAddress, CancellationToken cancellationToken)
        {
            var httpClient = octopusHttpClientFactory.CreateClient();
            // Set on the client's default headers, so it applies to the post below.
            httpClient.DefaultRequestHeaders.Add("X-Forwarded-For", forwardedForIpAddress.ToString());

            var jsonContent = eventBatch.ToJsonContent();
            // Only the post is guarded. Network errors and cancellation both end the task without
            // an error. A non-success status is never inspected, so it is ignored as well.
            try
            {
                await httpClient.PostAsync(TelemetryServiceAddress, jsonContent, cancellationToken);
            }
            catch
            {
                // The user probably doesn't care if we failed to post
            };
        }
        
        void AddCommonUserProperties(AmplitudeEventBatchPayload eventBatch)
        {
            var result = licenseChecker.CheckCurrentLicense();
            var sha = result.GetSerialNumberHash();
            var hostEnvironment = result.EffectiveLicenseKey.Hosting;
            eventBatch.AddUserPropertyToEvents("Installation ID", installationIdProvider.GetInstallationId().ToString());
            eventBatch.AddUserPropertyToEvents("Host Environment", hostEnvironment.ToString("G"));
            // A missing serial number hash is sent as an empty string rather than omitted.
            eventBatch.AddUserPropertyToEvents("License Hash", sha ?? string.Empty);
            eventBatch.AddUserPropertyToEvents("Product", "Octopus Deploy");
            eventBatch.AddUserPropertyToEvents("Version", OctopusApplication.VersionString);
            // When debug is off the IsDebug property is absent, not set to false.
            if (IsDebugEnabled)
            {
                eventBatch.AddUserPropertyToEvents("IsDebug", "true");
            }
        }

        /// <summary>
        /// Event named "Migrator Executed" whose only property set here is the command name.
        /// </summary>
        public class MigratorExecutedAnalyticsEvent : SystemBehaviouralAnalyticsEvent
        {
            public MigratorExecutedAnalyticsEvent(string commandName, DateTimeOffset time)
           : base("Migrator Executed", time)
            {
                SetEventProperty("Command Name", commandName);
            }
        }

    }
}
