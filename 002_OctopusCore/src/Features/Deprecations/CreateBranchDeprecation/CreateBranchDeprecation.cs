/*
 * Deprecates the create-branch command. Every CreateBranchCommand is enforced, and the feature
 * stays enabled only while CreateBranchLegacyMode is on in the deprecations configuration. Both
 * the returned warning and the logged warning are fixed texts that ignore the command's contents.
 * The logged one goes to the Serilog logger rather than to a task log.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Model.Deprecations;
using Octopus.FeatureToggles;
using CalvaDor.MessageContracts.Features.Projects;
using Serilog;

namespace Octopus.Core.Features.Deprecations.CreateBranchDeprecation
{
    public class CreateBranchDeprecation : Deprecation<CreateBranchCommand>
    {
        private readonly IDeprecationsConfigurationSource deprecationsConfigurationSource;
        private readonly ILogger logger;

        public CreateBranchDeprecation(
            IDeprecationsConfigurationSource deprecationsConfigurationSource,
            ILogger logger,
            IDeprecationUsageTracker usageTracker) : base(usageTracker)
        {
            this.deprecationsConfigurationSource = deprecationsConfigurationSource;
            this.logger = logger;
        }

        public override DeprecationUsageId DeprecationUsageId => new("CreateBranch");

        public override string Title => "Create Branch";

        public override string Message => "The Create Branch Endpoint is being deprecated";

        public override Uri Link => new("https://oc.to/deprecation-create-branch");

        public override string Owner => "Backend Foundations Team";

        public override Instant SoftRemovalDate => FeatureToggleSignificantDates.EndOfQ2(2024);

        public override Instant HardRemovalDate => FeatureToggleSignificantDates.EndOfQ4(2024);

        /// <summary>
        /// Enforcement does not depend on the command, so every create-branch request is treated as
        /// a deprecated usage.
        /// </summary>
        protected override Task<bool> ShouldEnforce(CreateBranchCommand context, CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }

        public override async Task<bool> IsFeatureEnabled(CancellationToken cancellationToken)
        {
            // The legacy-mode flag is read from freshly fetched configuration on each call.
            return (await deprecationsConfigurationSource.GetDeprecationsConfiguration(cancellationToken))
                .CreateBranchLegacyMode
                .Enabled;
        }

        protected override async Task<string> GetWarning(CreateBranchCommand context,
            CancellationToken cancellationToken)
        {
            // Awaiting a completed task only lets the method stay async while returning a
            // constant.
            await Task.CompletedTask;
            return "The CreateBranchCommand has been deprecated.";
        }

        protected override async Task LogWarning(CreateBranchCommand context, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // Logs through a message template, so the command's Type is recorded as the
            // DeprecatedType property. This text is built separately from GetWarning and does not
            // call it.
            logger.Warning("The {DeprecatedType} command has been deprecated.", typeof(CreateBranchCommand));
        }
    }
}
