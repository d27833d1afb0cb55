/*
 * Deprecates the deployment-count-by-week report endpoint by attaching a deprecation to
 * GetDeploymentCountOverTimeReportRequest. Every such request is enforced regardless of its
 * fields. The endpoint stays enabled only while DeploymentCountByWeekEndpointLegacyMode is on in
 * the deprecations configuration. GetWarning returns Message, and LogWarning writes a literal with
 * the same wording to the Serilog logger.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Features.Reporting.MessageContracts;
using Octopus.Core.Model.Deprecations;
using Octopus.FeatureToggles;
using Serilog;

namespace Octopus.Core.Features.Deprecations.DeploymentCountByWeekEndpointDeprecation
{
    public class DeploymentCountByWeekEndpointDeprecation : Deprecation<GetDeploymentCountOverTimeReportRequest>
    {
        private readonly IDeprecationsConfigurationSource deprecationsConfigurationSource;
        private readonly ILogger logger;

        public DeploymentCountByWeekEndpointDeprecation(
            IDeprecationsConfigurationSource deprecationsConfigurationSource,
            ILogger logger,
            IDeprecationUsageTracker usageTracker) : base(usageTracker)
        {
            this.deprecationsConfigurationSource = deprecationsConfigurationSource;
            this.logger = logger;
        }

        public override DeprecationUsageId DeprecationUsageId => new("DeploymentCountByWeekEndpoint");

        public override string Title => "Deployment Count By Week Report";

        public override string Message => "The Deployment Count By Week Report Endpoint is being deprecated";

        public override Uri Link => new("https://oc.to/deprecation-deployments-count-by-week");

        public override string Owner => "Backend Foundations Team";

        public override Instant SoftRemovalDate => FeatureToggleSignificantDates.EndOfQ2(2024);

        public override Instant HardRemovalDate => FeatureToggleSignificantDates.EndOfQ4(2024);

        protected override Task<bool> ShouldEnforce(GetDeploymentCountOverTimeReportRequest context,
            CancellationToken cancellationToken)
        {
            // Always true, so any request of this type counts as use of the deprecated endpoint,
            // whatever report parameters it carries.
            return Task.FromResult(true);
        }

        public override async Task<bool> IsFeatureEnabled(CancellationToken cancellationToken)
        {
            // The configuration is fetched on each call. The flag it reads is the only thing that
            // decides whether the endpoint still works.
            return (await deprecationsConfigurationSource.GetDeprecationsConfiguration(cancellationToken))
                .DeploymentCountByWeekEndpointLegacyMode
                .Enabled;
        }

        protected override async Task<string> GetWarning(GetDeploymentCountOverTimeReportRequest context,
            CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // Returns Message unchanged, so callers and the logger show the same wording without a
            // link.
            return Message;
        }

        protected override async Task LogWarning(GetDeploymentCountOverTimeReportRequest context,
            CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // This literal matches Message but is not read from it, so changing Message leaves the
            // logged text as it is.
            logger.Warning("The Deployment Count By Week Report Endpoint is being deprecated");
        }
    }
}
