/*
 * Builds the list of package versions that stored releases used, along with any package id
 * evaluations that failed. It queries the space's releases once and loads all project names once.
 * It fetches each release's deployment process snapshot through a cache, so releases sharing a
 * snapshot cost one query. Each resolved action's package references are then matched to the
 * release's selected versions. Dynamic ids go through SafeEvaluatePackageId, which records
 * failures in the shared list instead of throwing, so one bad template never stops the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Data;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Retention
{
    public static class ReleasePackageReferenceEvaluator
    {
        /// <summary>
        /// Lists the package versions that the space's releases (or only the given releases) selected,
        /// one reference per selected package of each action in the release's deployment process
        /// snapshot. A package id with #{...} references is evaluated against the action's
        /// properties and the reference is marked dynamic; evaluations that fail are reported.
        /// </summary>
        public static EvaluationResult<ReleasePackageReference> GetPackageVersionsUsedInReleases(
            IOctopusQueryExecutor queryExecutor,
            SpaceId spaceId,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyCollection<ReleaseId>? releaseIds = null)
        {
            var releasesQuery = queryExecutor.Query<Release>().Where(r => r.SpaceId == spaceId);
            // A null filter means every release in the space, while an empty collection matches no
            // release.
            if (releaseIds != null)
                releasesQuery = releasesQuery.Where(r => releaseIds.Contains(r.Id));
            var releases = releasesQuery.ToList();

            // Keyed by project id string and limited to the same space, so a release whose project
            // is missing falls back below.
            var projectNames = projectDocumentStore.Query().Where(p => p.SpaceId == spaceId).ToList().ToDictionary(p => p.Id, p => p.Name);
            // A null result is cached too, so a missing snapshot is not queried again for later
            // releases that point at it.
            var processesById = new Dictionary<DeploymentProcessIdentifier, DeploymentProcess?>();

            var packageReferences = new List<ReleasePackageReference>();
            var failedEvaluations = new List<FailedEvaluation>();
            foreach (var release in releases)
            {
                // Skipping these first avoids loading a process snapshot that could yield no
                // references.
                if (release.SelectedPackages.Count == 0)
                    continue;

                var snapshotId = release.ProjectDeploymentProcessSnapshotId;
                if (!processesById.TryGetValue(snapshotId, out var process))
                {
                    process = queryExecutor.Query<DeploymentProcess>().FirstOrDefault(p => p.Id == snapshotId);
                    processesById[snapshotId] = process;
                }

                // A release whose snapshot cannot be found adds nothing and is not reported as a
                // failed evaluation.
                if (process == null)
                    continue;

                // If the project is not found, the raw project id value stands in as the display
                // name.
                var projectName = projectNames.TryGetValue(release.ProjectId.Value, out var name) ? name : release.ProjectId.Value;
                foreach (var action in process.GetAllResolvedActions())
                {
                    foreach (var selectedPackage in release.GetSelectedPackageVersions(action))
                    {
                        // Selected packages whose name does not resolve successfully on this
                        // action are dropped silently.
                        if (action.Packages.TryGetByName(selectedPackage.PackageReferenceName) is not ISuccessResult<PackageReference> packageReference)
                            continue;

                        // A version string that cannot be parsed gives null and the selection is
                        // dropped.
                        var version = VersionFactory.TryCreateVersion(selectedPackage.Version);
                        if (version == null)
                            continue;

                        // Any "#{" marks the id as a template, such as "#{PackageName}". The
                        // reference stays dynamic even when evaluating it fails.
                        var dynamicReference = packageReference.Value.PackageId.Contains("#{");
                        var packageId = dynamicReference
                            ? SafeEvaluatePackageId(action, packageReference.Value, release, failedEvaluations)
                            : packageReference.Value.PackageId;

                        // The feed is taken from the package reference as stored, without variable
                        // evaluation.
                        packageReferences.Add(new ReleasePackageReference(release.Version, release.Id, packageId, version, release.ProjectId, projectName, dynamicReference, packageReference.Value.FeedIdOrName));
                    }
                }
            }

            return new EvaluationResult<ReleasePackageReference>
            {
                PackageReferences = packageReferences,
                FailedEvaluations = failedEvaluations
            };
        }

        static string SafeEvaluatePackageId(
            DeploymentAction action,
            PackageReference packageReference,
            Release release,
            List<FailedEvaluation> failedPackageReferences)
        {
            try
            {
                // Substitutes the action's property values into the package id template.
                return action.Properties.Evaluate(packageReference.PackageId);
            }
            catch(Exception ex)
            {
                // The unevaluated template is returned, so the reference is still added, with its
                // raw id and the dynamic flag set.
                failedPackageReferences.Add(new FailedEvaluation(action.Name, release.Version, release.ProjectId, ex.Message));
                return packageReference.PackageId;
            }
        }
    }
}
