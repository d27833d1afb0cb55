/*
 * Deprecates version 1 of the project-scoped "all runbooks" endpoint through
 * GetAllRunbooksByProjectRequest. Every request is enforced, and the endpoint stays enabled only
 * while GetAllRunbooksByProjectV1EndpointLegacyMode is on in the deprecations configuration. The
 * warning names the route and appends the deprecation link. LogWarning reuses that same warning,
 * so what is logged matches what GetWarning returns.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Model.Deprecations;
using Octopus.FeatureToggles;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using Serilog;

namespace Octopus.Core.Features.Deprecations.GetAllRunBooksByProjectV1EndpointDeprecation
{
    public class GetAllRunbooksByProjectV1EndpointDeprecation : Deprecation<GetAllRunbooksByProjectRequest>
    {
        private readonly IDeprecationsConfigurationSource deprecationsConfigurationSource;
        private readonly ILogger logger;

        public GetAllRunbooksByProjectV1EndpointDeprecation(
            IDeprecationsConfigurationSource deprecationsConfigurationSource,
            ILogger logger,
            IDeprecationUsageTracker usageTracker) : base(usageTracker)
        {
            this.deprecationsConfigurationSource = deprecationsConfigurationSource;
            this.logger = logger;
        }

        public override DeprecationUsageId DeprecationUsageId => new("GetAllRunbooksByProjectV1");

        public override string Title => "Get All Runbooks by Project V1 Endpoint";

        public override string Message => "V1 of the project-scoped runbooks/all API endpoint has been deprecated.";

        public override Uri Link => new("https://oc.to/deprecation-allrunbooksv1");

        public override string Owner => "Backend Foundations Team";

        public override Instant SoftRemovalDate => FeatureToggleSignificantDates.EndOfQ2(2024);

        public override Instant HardRemovalDate => FeatureToggleSignificantDates.EndOfQ4(2024);

        protected override Task<bool> ShouldEnforce(GetAllRunbooksByProjectRequest context,
            CancellationToken cancellationToken)
        {
            // Enforcement ignores the request, so every call through this request type is treated
            // as deprecated use.
            return Task.FromResult(true);
        }

        public override async Task<bool> IsFeatureEnabled(CancellationToken cancellationToken)
        {
            // The flag is read from freshly fetched configuration on each call.
            return (await deprecationsConfigurationSource.GetDeprecationsConfiguration(cancellationToken))
                .GetAllRunbooksByProjectV1EndpointLegacyMode
                .Enabled;
        }

        protected override async Task<string> GetWarning(GetAllRunbooksByProjectRequest context,
            CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The doubled braces are escapes inside the interpolated string, so the output
            // contains the literal placeholder "{projectId}" rather than a real id. The Link value
            // is appended through its string form.
            return
                $"The API endpoint api/projects/{{projectId}}/runbooks/all is deprecated. Please see {Link} for more details.";
        }

        protected override async Task LogWarning(GetAllRunbooksByProjectRequest context,
            CancellationToken cancellationToken)
        {
            // Builds the text by awaiting GetWarning, so log output and returned warning cannot
            // differ.
            logger.Warning(await GetWarning(context, cancellationToken));
        }
    }
}
