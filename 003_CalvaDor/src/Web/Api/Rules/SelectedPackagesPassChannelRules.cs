/*
 * Rejects a release whose selected package versions break the version rules of its channel, unless
 * the request's `ignoreChannelRules` query flag is true. For each selected package it finds the
 * first channel rule that targets that package's step and package reference. It resolves the feed
 * to choose a version format, parses the version, and checks the rule's pre-release tag and
 * version range. The action names of failing packages are joined into one bad-request veto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Ranges;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Versioning;

namespace CalvaDor.Web.Api.Rules
{
    public class SelectedPackagesPassChannelRules : PersistenceRule<Release, ReleaseResource>
    {
        /// <summary>
        /// `{0}` receives the comma-joined action names of the failing steps.
        /// </summary>
        private const string ErrorMessage = "The requested package versions for the following steps violate the channel version rules: {0}. " +
                                            "Please specify a different package version, channel or provide the `ignoreChannelRules` parameter to override this check.";
        private static readonly IVersionRuleSpecification VersionRuleSpecificationStrategy = new VersionRuleSpecificationStrategy();

        public override string Description => "Ensures that any packages selected don't violate the configured package rules set up for the selected channel. ";

        public IRelationalTransaction Transaction { get; set; }


        protected override void AfterMapBeforeStore(Release model, ReleaseResource resource, ISpecialRuleContext context)
        {
            // When the flag is true, no package is checked at all.
            if ((bool) context.Request.Query.ignoreChannelRules) return;

            var stepsWithPackageRuleViolations = GetStepsWithPackageRuleViolations(model);
            if (stepsWithPackageRuleViolations.Any())
            {
                context.VetoResponse = ErrorResponse.BadRequest(new []{string.Format(ErrorMessage, string.Join(",", stepsWithPackageRuleViolations))});
            }
        }

        private List<string> GetStepsWithPackageRuleViolations(Release model)
        {
            // The channel and the process snapshot both come from the release being saved, so the
            // rules checked are those of the release's own channel.
            var channel = Transaction.Load<Channel>(model.ChannelId);
            // Only enabled actions go into the map. `ToDictionary` throws if two enabled actions
            // share a name, and the lookups below throw if a selected package names an action
            // missing from the map.
            var actionNameMap = Transaction.Load<DeploymentProcess>(model.ProjectDeploymentProcessSnapshotId)
                .AllEnabledActions
                .ToDictionary(a => a.Name);

            return model.SelectedPackages.Where(package =>
                {
                    var action = actionNameMap[package.ActionName];

                    // Only the first applicable rule is checked. A package with no applicable rule
                    // never counts as a violation.
                    var rule = channel.Rules.FirstOrDefault(r => RuleAppliesToSelectedPackage(r, package, actionNameMap));
                    if (rule == null)
                        return false;


                    // Deploy-release actions take the first built-in feed. Other actions take the
                    // feed referenced by the package's named reference.
                    var feed = action.IsDeployReleaseAction() ?
                        Transaction.TableQuery<Feed>().Where(f => f.FeedType == FeedType.BuiltIn).First() :
                        Transaction.Load<Feed>(action.Packages.GetByName(package.PackageReferenceName).FeedId);

                    // If no feed was found, the version is parsed as Semver.
                    var format = feed?.FeedType.DefaultVersionFormat() ?? VersionFormat.Semver;
                    var targetedPackageVersion = VersionFactory.CreateVersion(package.Version, format);

                    // A package fails if either test fails. For example, with range [1.0,2.0),
                    // version 2.1.0 fails even when the tag matches, and its action name is
                    // returned.
                    return !VersionRuleSpecificationStrategy.SatisfiesPreReleaseTag(targetedPackageVersion, rule.Tag)
                           || !VersionRuleSpecificationStrategy.SatisfiesVersionRange(targetedPackageVersion, rule.VersionRange);
                })
                .Select(pkg => pkg.ActionName)
                .ToList();
        }

        /// <summary>
        /// Matches a rule's package entries to the selected package's action by id, ignoring case.
        /// For deploy-release actions, any entry for the action is enough. Other actions must have
        /// a package reference with the selected name, or an exception is thrown. The entry's
        /// reference id must then equal that reference's id, also ignoring case.
        /// </summary>
        private static bool RuleAppliesToSelectedPackage(ChannelVersionRule rule, PackageStepVersion packageStepVersion, IDictionary<string, DeploymentAction> actionsByName)
        {
            var action = actionsByName[packageStepVersion.ActionName];
            var rulesForAction = rule.DeploymentActionPackages
                .Where(pkg => pkg.DeploymentActionId.Equals(action.Id, StringComparison.OrdinalIgnoreCase));
            if (action.IsDeployReleaseAction()) return rulesForAction.Any();

            if (!action.Packages.TryGetByName(packageStepVersion.PackageReferenceName, out var packageReference))
            {
                // The reference name is shown in quotes only when it is non-empty.
                throw new Exception($"Could not find package reference {(string.IsNullOrEmpty(packageStepVersion.PackageReferenceName) ? "" : $"('{packageStepVersion.PackageReferenceName}')")} on action '{action.Name}' (check the channel version-rules)");
            }

            return rulesForAction.Any(pkg => packageReference.Id.Equals(pkg.PackageReferenceId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
