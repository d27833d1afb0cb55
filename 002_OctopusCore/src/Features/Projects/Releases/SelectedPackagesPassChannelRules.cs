/*
 * Validates a release's selected package versions against the channel's version rules and throws
 * one DomainException that lists every offending step. For each selected package, the first
 * channel rule whose deployment action and package reference match decides the outcome, and
 * packages with no matching rule pass. A version is parsed with the default format of its feed,
 * using the project feed for deploy-release actions, or as Semver when no feed is found. It passes
 * only if it satisfies both the rule's pre-release tag and its version range. The error mentions
 * the `ignoreChannelRules` override only when the project allows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Feeds;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Ranges;
using Octopus.Core.Persistence;
using Octopus.Data;
using CalvaDor.Extensibility.HostServices.Model;
using Octopus.Versioning;

namespace Octopus.Core.Features.Projects.Releases
{
    public class SelectedPackagesPassChannelRules : ISelectedPackagesPassChannelRules
    {
        /// <summary>
        /// A single static strategy instance is shared by all instances and used for both the tag
        /// check and the range check.
        /// </summary>
        private static readonly IVersionRuleSpecification VersionRuleSpecificationStrategy = new VersionRuleSpecificationStrategy();
        private readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;

        public SelectedPackagesPassChannelRules(IReadOnlyDocumentStore<Feed, string> feedDocumentStore)
        {
            this.feedDocumentStore = feedDocumentStore;
        }

        public void Check(Project project, Release release, Channel channel,
            DeploymentProcess deploymentProcess)
        {
            // The list holds one action name per violating package, so a step with two violating
            // packages appears twice in the message.
            var stepsWithViolations = GetStepsWithPackageRuleViolations(release, channel,
                deploymentProcess);

            if (!stepsWithViolations.Any())
                return;

            throw new DomainException(project.AllowIgnoreChannelRules
                ? $"The requested package versions for the following steps violate the channel version rules: {string.Join(",", stepsWithViolations)}. Please specify a different package version, channel or provide the `ignoreChannelRules` parameter to override this check."
                : $"The requested package versions for the following steps violate the channel version rules: {string.Join(",", stepsWithViolations)}. Please specify a different package version or channel." );
        }

        List<string> GetStepsWithPackageRuleViolations(Release release, Channel channel, DeploymentProcess deploymentProcess)
        {
            // ToDictionary throws on duplicate action names, and the indexer below throws if a
            // selected package names an action that is not among the resolved enabled actions.
            var actionNameMap = deploymentProcess.GetAllResolvedEnabledActions().ToDictionary(a => a.Name, a => a);

            return release.SelectedPackages
                .Where(p =>
                {
                    var action = actionNameMap[p.ActionName];
                    return ViolatesVersionRule(channel, p, action);
                })
                .Select(pkg => pkg.ActionName)
                .ToList();
        }

        public bool ViolatesVersionRule(Channel channel, PackageStepVersion package, DeploymentAction action)
        {
            // Only the first applicable rule is evaluated, so rule order in the channel matters
            // when several rules cover the same package.
            var rule = channel.Rules.FirstOrDefault(r => RuleAppliesToSelectedPackage(r, package, action));
            if (rule == null)
                return false;

            // Deploy-release actions take the first feed of type OctopusProject; other actions
            // look up the feed named by the package reference on the action.
            var feed = action.IsDeployReleaseAction()
                ? feedDocumentStore.Query().FirstOrDefault(x => x.FeedType == FeedType.OctopusProject)
                : feedDocumentStore.Find(action.Packages.GetByName(package.PackageReferenceName).FeedIdOrName);

            // A null feed, or one not found, falls back to Semver parsing.
            var defaultVersionFormat = feed?.FeedType.DefaultVersionFormat() ?? VersionFormat.Semver;
            var selectedVersion = VersionFactory.CreateVersion(package.Version, defaultVersionFormat);

            if (VersionRuleSpecificationStrategy.SatisfiesPreReleaseTag(selectedVersion, rule.Tag) &&
                VersionRuleSpecificationStrategy.SatisfiesVersionRange(selectedVersion, rule.VersionRange))
                return false;

            return true;
        }

        private static bool RuleAppliesToSelectedPackage(ChannelVersionRule rule, PackageStepVersion packageStepVersion, DeploymentAction action)
        {
            // The rule's package entries are narrowed to those that belong to this action by
            // deployment action id.
            var rulePackages = rule.DeploymentActionPackages.Where(pkg => action.IsMatch(pkg.DeploymentActionId));

            // Deploy release steps only have one package.
            if (action.IsDeployReleaseAction())
                return rulePackages.Any();

            // A missing package reference throws a plain Exception, not a DomainException, so
            // ValidateChannelRules rethrows it even when channel rules are being ignored.
            var packageResult = action.Packages.TryGetByName(packageStepVersion.PackageReferenceName);
            if (packageResult is not ISuccessResult<PackageReference> success)
                throw new Exception(
                    $"Could not find package reference {(string.IsNullOrEmpty(packageStepVersion.PackageReferenceName) ? "" : $"('{packageStepVersion.PackageReferenceName}')")} on action '{action.Name}' (check the channel version-rules)");

            // The rule applies when one of this action's rule entries points at the selected
            // package reference's id.
            return rulePackages.Any(pkg => success.Value.IsMatch(pkg.PackageReferenceId));
        }
    }
}
