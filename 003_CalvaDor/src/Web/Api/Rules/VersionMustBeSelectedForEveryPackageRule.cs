/*
 * Before a release is stored, the rule checks the package versions the client selected against the
 * deployment process snapshot. It loads the snapshot's package and deploy-release actions that
 * apply to the release's channel. It checks that every package reference on those actions has
 * exactly one version. It rebuilds the release's selected packages from the accepted selections,
 * and vetoes the save with every error found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Rules
{
    public class VersionMustBeSelectedForEveryPackageRule : PersistenceRule<Release, ReleaseResource>
    {
        public IRelationalTransaction Transaction { get; set; }

        public override string Description => "A version must be specified for every included package.";

        protected override void AfterMapBeforeStore(Release model, ReleaseResource resource, ISpecialRuleContext context)
        {
            var deploymentProcess = Transaction.LoadRequired<DeploymentProcess>(model.ProjectDeploymentProcessSnapshotId);

            // An action with no channels applies to all channels, so it is included; otherwise it
            // must list the release's channel.
            var packageAndDeployOnlySteps = deploymentProcess.GetPackageActions().Union(deploymentProcess.GetDeployReleaseActions()).Where(
                    pack => !pack.Channels.Any() || pack.Channels.Contains(model.ChannelId))
                    .ToList();

            var selectedPackages = resource.SelectedPackages;
            var contributingPackageStepNamesMissingVersions = EnsureCorrectStepNameAndVersionIsSpecifiedForEveryPackage(packageAndDeployOnlySteps, selectedPackages, model, deploymentProcess.Steps);

            if (contributingPackageStepNamesMissingVersions.Count > 0)
                context.VetoResponse = ErrorResponse.BadRequest(contributingPackageStepNamesMissingVersions.ToArray());
        }

        #region Private functions
        /// <summary>
        /// Returns the error messages and also replaces release.SelectedPackages, even when errors
        /// are found. Selections naming a step outside packageSteps are grouped but never copied to
        /// the release.
        /// </summary>
        private static List<string> EnsureCorrectStepNameAndVersionIsSpecifiedForEveryPackage(IReadOnlyList<DeploymentAction> packageSteps, IEnumerable<SelectedPackage> selectedPackages, Release release, IReadOnlyList<DeploymentStep> steps)
        {
            var errors = new List<string>();
            release.SelectedPackages.Clear();

            // Keys ignore case, but the step-name lookups against packageSteps and steps use
            // case-sensitive ==.
            var selectionsByStepName = new Dictionary<string, List<SelectedPackage>>(StringComparer.OrdinalIgnoreCase);
            foreach (var selected in selectedPackages)
            {
                if (packageSteps.None(s => s.Name == selected.ActionName))
                {
                    var step = steps.FirstOrDefault(s => s.Name == selected.ActionName);
                    // A name that matches no package action but matches a step with several
                    // actions is reported as a parent step. A single-action step falls through and
                    // is grouped like any other.
                    if (step?.Actions.Count > 1)
                    {
                        errors.Add($"Parent step name '{selected.ActionName}' was specified instead of the package child step name");
                        continue;
                    }
                }

                // The first selection with a version opens the group for its step. An
                // empty-version selection is skipped without opening one, so a later selection for
                // that step can still start it.
                if (!selectionsByStepName.ContainsKey(selected.ActionName))
                {
                    if (!string.IsNullOrEmpty(selected.Version))
                    {
                        selectionsByStepName.Add(selected.ActionName, new List<SelectedPackage> { selected });
                    }
                    continue;
                }

                if (string.IsNullOrEmpty(selected.Version))
                    continue;

                // Two selections for the same step with blank reference names are duplicates; the
                // second one is reported and dropped.
                if (string.IsNullOrWhiteSpace(selected.PackageReferenceName)
                    && selectionsByStepName[selected.ActionName].Any(x => string.IsNullOrWhiteSpace(x.PackageReferenceName)))
                {
                    errors.Add($"More than one package version was specified for the step '{selected.ActionName}'");
                    continue;
                }

                // Named references are compared without regard to case, so "Web" and "web" count
                // as a duplicate.
                if (!string.IsNullOrWhiteSpace(selected.PackageReferenceName)
                    && selectionsByStepName[selected.ActionName].Any(x => x.PackageReferenceName != null && x.PackageReferenceName.Equals(selected.PackageReferenceName, StringComparison.OrdinalIgnoreCase)))
                {
                    errors.Add($"More than one package version was specified for {selected.ActionName}:{selected.PackageReferenceName}");
                    continue;
                }

                selectionsByStepName[selected.ActionName].Add(selected);
            }

            foreach (var step in packageSteps)
            {
                // A package step with no versioned selection produces one error for the whole
                // step, not one per package.
                if (!selectionsByStepName.TryGetValue(step.Name, out var selected))
                {
                    errors.Add($"No package version was specified for the step '{step.Name}'");
                    continue;
                }

                // A null reference name on a selection counts as "" here. For example, step Deploy
                // has packages "" and "web" but only Deploy:web is selected, so the error "No
                // package version was specified for Deploy" is added, with no suffix.
                errors.AddRange(step.Packages.Select(p => p.Name)
                    .Where(packageReferenceName => selected.None(x => (x.PackageReferenceName ?? "") == packageReferenceName))
                    .Select(packageReferenceName => $"No package version was specified for {step.Name}" + (!string.IsNullOrWhiteSpace(packageReferenceName) ? ":" + packageReferenceName : "")));
                // All grouped selections for the step are copied, whether or not they match a
                // package on it.
                release.SelectedPackages.AddRange(selected.Select(x => new Core.Model.Projects.PackageStepVersion(step.Name, x.PackageReferenceName, x.Version)));
            }

            return errors;
        }
        #endregion
    }
}
