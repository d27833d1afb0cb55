/*
 * Builds the list of packages a deployment must acquire. Initialize walks the deployment process's
 * package actions, drops those the deployment skips, and resolves each remaining action's
 * variables to find its package id, version, feed, target roles and whether to download on
 * Tentacles. Actions without a package id, or skipped by their condition, yield nothing, while a
 * package that lacks a version or a feed fails the deployment. The cache policy comes from the
 * constructor's force flag and is stamped on every acquisition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Packages;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public class AcquisitionPlan
    {
        readonly DeploymentPlan deploymentPlan;
        readonly bool enableCache;
        readonly ILog log = Log.Octopus();

        public AcquisitionPlan(DeploymentPlan deploymentPlan, bool forcePackageDownload)
        {
            this.deploymentPlan = deploymentPlan;
            // Caching is the inverse of forcing a download: a forced download disables the cache,
            // which gives AlwaysDownload below.
            this.enableCache = !forcePackageDownload;
            this.PackageAcquisitions = new List<PackageAcquisition>();
        }

        public List<PackageAcquisition> PackageAcquisitions { get; protected set; }

        public Deployment Deployment => deploymentPlan.Deployment;

        public DeploymentManifest Manifest => deploymentPlan.Manifest;

        public PackageCachePolicy PackageCachePolicy => enableCache ? PackageCachePolicy.DownloadIfNotCached : PackageCachePolicy.AlwaysDownload;

        /// <summary>
        /// Figures out the packages that need to be downloaded and stores
        /// them in the <see cref="PackageAcquisitions"/>
        /// </summary>
        public void Initialize()
        {
            log.Info("Making a list of packages to download");

            var deploymentActions = deploymentPlan.Process.GetPackageActions();

            // Each call appends to the list, so calling Initialize twice lists every package
            // twice.
            PackageAcquisitions.AddRange(
                deploymentActions
                    .Where(deploymentAction => !deploymentPlan.Deployment.SkipActions.Contains(deploymentAction.Id))
                    .Select(deploymentAction => new { deploymentAction, acquisition = TryGetActionPackageAcquisition(deploymentAction) })
                    .Where(a => a.acquisition != null)
                    .Select(a => a.acquisition));
        }

        /// <summary>
        /// See AcquisitionPlan.
        /// </summary>
        /// <returns>PackageAcquisition if the action needs to acquire a
        /// package, or null otherwise.</returns>
        PackageAcquisition TryGetActionPackageAcquisition(DeploymentAction action)
        {
            // Resolved per action only; AcquisitionService later resolves the variables per
            // machine when it stages the package.
            var actionVariables = deploymentPlan.Manifest.GetVariableDefinitions(action, null);
            var packageId = actionVariables.Get(SpecialVariables.Action.Package.NuGetPackageId);
            // An action with no package id does not deploy a package, so it contributes no
            // acquisition.
            if (String.IsNullOrWhiteSpace(packageId)) return null;

            // The skip flag is read under a key indexed by the action name and defaults to false
            // when it is absent.
            var skippedBySkipCondition = actionVariables.GetFlag(SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.IsSkipped, action.Name), false);
            if (skippedBySkipCondition) return null;

            var version = actionVariables.Get(SpecialVariables.Action.Package.NuGetPackageVersion);
            if (String.IsNullOrWhiteSpace(version))
                throw new ControlledFailureException(String.Format("The package '{0}' is required by '{1}', but no version has been specified.", packageId, action.Name));

            var feedId = actionVariables.Get(SpecialVariables.Action.Package.NuGetFeedId);
            if (String.IsNullOrWhiteSpace(feedId))
                throw new ControlledFailureException(String.Format("The package '{0}' is required by '{1}', but no NuGet feed has been specified.", packageId, action.Name));

            var specifiedDownloadOnTentacle = actionVariables.GetFlag(SpecialVariables.Action.Package.ShouldDownloadOnTentacle);
            // Download on Tentacles is switched off for the built-in feed, matched
            // case-insensitively, so those packages are pushed to the machines instead.
            if (specifiedDownloadOnTentacle && feedId.Equals(Core.Model.NuGet.Feed.BuiltInId, StringComparison.OrdinalIgnoreCase))
            {
                log.VerboseFormat("The package '{0}' is configured for download on Tentacles, but uses the built-in feed. The setting will be ignored and the package pushed to the Tentacles.", packageId);
                specifiedDownloadOnTentacle = false;
            }

            var targetRoles = actionVariables.GetStrings(SpecialVariables.Action.TargetRoles);

            var packageMetadata = new PackageMetadata(packageId, version);

            // The feed carries only its id here; AcquisitionService fills in its URI and
            // credentials from the store before staging.
            return new PackageAcquisition(action.Id, packageMetadata, new NuGetFeedProperties { Id = feedId }, specifiedDownloadOnTentacle, targetRoles, PackageCachePolicy);
        }
    }
}
