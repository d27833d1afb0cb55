/*
 * Builds the list of package versions that a space's runbook snapshots selected, so package
 * retention can keep those versions. GetPackageVersionsUsedInRunbookSnapshots loads the snapshots
 * and the project and runbook names once. It then walks each snapshot's frozen process and caches
 * processes by id. Each selected package is matched to its action's package reference by name and
 * its version is parsed. Templated ids are resolved through SafeEvaluatePackageId.
 * RunbookSnapshotPackageReference adds snapshot and runbook details to RetainPackageReference and
 * defines equality over four of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Projects;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Data;
using Octopus.Core.Repositories;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Retention
{
    public static class RunbookPackageReferenceEvaluator
    {
        /// <summary>
        /// Lists the package versions that the space's runbook snapshots selected, one reference per
        /// selected package of each action in the snapshot's frozen runbook process. A package id
        /// with #{...} references is evaluated against the action's properties and the reference is
        /// marked dynamic; a failed evaluation is logged as a warning.
        /// </summary>
        public static IReadOnlyCollection<RunbookSnapshotPackageReference> GetPackageVersionsUsedInRunbookSnapshots(
            IOctopusQueryExecutor queryExecutor,
            SpaceId spaceId,
            ITaskLog taskLog,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore)
        {
            var snapshots = queryExecutor.Query<RunbookSnapshot>().Where(s => s.SpaceId == spaceId).ToList();
            // ToList pulls the rows into memory before ToDictionary runs, and ToDictionary throws
            // if two projects share an id.
            var projectNames = projectDocumentStore.Query().Where(p => p.SpaceId == spaceId).ToList().ToDictionary(p => p.Id, p => p.Name);
            // Runbook ids are converted with ToLegacyStringId so the keys match the string
            // RunbookId stored on each snapshot.
            var runbookNames = queryExecutor.Query<Runbook>().Where(r => r.SpaceId == spaceId).ToList().ToDictionary(r => r.Id.ToLegacyStringId(), r => r.Name);
            // Null results are cached as well, so a missing process is queried only once however
            // many snapshots point at it.
            var processesById = new Dictionary<RunbookProcessIdentifier, RunbookProcess?>();

            var packageReferences = new List<RunbookSnapshotPackageReference>();
            foreach (var snapshot in snapshots)
            {
                // Skipping here also avoids loading the process for snapshots that pin no
                // packages.
                if (snapshot.SelectedPackages.Count == 0)
                    continue;

                var processId = snapshot.FrozenRunbookProcessId;
                if (!processesById.TryGetValue(processId, out var process))
                {
                    process = queryExecutor.Query<RunbookProcess>().FirstOrDefault(p => p.Id == processId);
                    processesById[processId] = process;
                }

                // A snapshot whose frozen process cannot be found adds no references at all.
                if (process == null)
                    continue;

                // When no name is found, the raw id is used instead, so warnings and ToString
                // still identify the project or runbook.
                var projectName = projectNames.TryGetValue(snapshot.ProjectId.Value, out var name) ? name : snapshot.ProjectId.Value;
                var runbookName = runbookNames.TryGetValue(snapshot.RunbookId, out var runbook) ? runbook : snapshot.RunbookId;
                foreach (var action in process.GetAllResolvedActions())
                {
                    foreach (var selectedPackage in snapshot.GetSelectedPackageVersions(action))
                    {
                        // A selected package whose reference name no longer matches a package on
                        // the action is dropped without a log entry.
                        if (action.Packages.TryGetByName(selectedPackage.PackageReferenceName) is not ISuccessResult<PackageReference> packageReference)
                            continue;

                        // Version strings that VersionFactory cannot parse are skipped silently
                        // rather than recorded with a null version.
                        var version = VersionFactory.TryCreateVersion(selectedPackage.Version);
                        if (version == null)
                            continue;

                        // Any id containing the "#{" marker counts as dynamic, so an id like
                        // "App.#{Suffix}" is evaluated against the action's properties before it
                        // is stored.
                        var dynamicReference = packageReference.Value.PackageId.Contains("#{");
                        var packageId = dynamicReference
                            ? SafeEvaluatePackageId(action, packageReference.Value, snapshot.Name, runbookName, projectName, taskLog)
                            : packageReference.Value.PackageId;

                        // The feed comes from the action's package reference, not from the
                        // snapshot's selection.
                        packageReferences.Add(new RunbookSnapshotPackageReference(packageId, version, snapshot.Id, snapshot.Name, snapshot.ProjectId, snapshot.RunbookId, dynamicReference, projectName, runbookName, packageReference.Value.FeedIdOrName));
                    }
                }
            }

            return packageReferences;
        }

        /// <summary>
        /// Any exception from evaluation is caught, so one bad template cannot stop the scan of the
        /// other snapshots.
        /// </summary>
        private static string SafeEvaluatePackageId(DeploymentAction action, PackageReference packageReference, string runbookSnapshotName, string runbookName, string projectName, ITaskLog taskLog)
        {
            try
            {
                return action.Properties.Evaluate(packageReference.PackageId);
            }
            catch (Exception ex)
            {
                taskLog.Warn($"Error attempting to evaluate Package ID for action '{action.Name}' in runbook snapshot '{runbookSnapshotName}' of runbook '{runbookName}' from project '{projectName}'. This may prevent unused packages from being deleted. Exception: {ex.Message}");
                // Returning the original PackageId seems like a reasonable fallback
                return packageReference.PackageId;
            }
        }
    }

    public class RunbookSnapshotPackageReference : RetainPackageReference
    {
        public RunbookSnapshotPackageReference(
            string packageId,
            IVersion? packageVersion,
            string snapshotId,
            string? snapshotName,
            ProjectId projectId,
            string runbookId,
            bool dynamicReference,
            string projectName, 
            string runbookName,
            FeedIdOrName? feedIdOrName = null)
            : base(packageId, packageVersion, dynamicReference, projectName, projectId,feedIdOrName)
        {
            SnapshotName = snapshotName;
            SnapshotId = snapshotId;
            RunbookId = runbookId;
            RunbookName = runbookName;
        }

        public string? SnapshotName { get; }
        public string SnapshotId { get; }
        public string RunbookName { get; }
        public string RunbookId { get; }
        
        public override string ToString() => $"Runbook {RunbookName} {SnapshotName} in {ProjectName}";

        /// <summary>
        /// Equality ignores snapshot id, runbook id and name, the dynamic flag and the feed. Two
        /// snapshots with the same name in one project that select the same package version
        /// therefore compare equal.
        /// </summary>
        protected bool Equals(RunbookSnapshotPackageReference other)
        {
            return string.Equals(SnapshotName, other.SnapshotName) &&
                   string.Equals(PackageId, other.PackageId) &&
                   Equals(PackageVersion, other.PackageVersion) &&
                   Equals(ProjectId, other.ProjectId);
        }

        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type matching means a base RetainPackageReference or any subclass instance
            // never equals this type, even with the same fields.
            if (obj.GetType() != GetType()) return false;
            return Equals((RunbookSnapshotPackageReference) obj);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the multiply-and-xor steps wrap on overflow instead of throwing.
            unchecked
            {
                // The hash combines the same four fields that Equals compares, so equal references
                // always hash alike.
                var hashCode = (SnapshotName != null ? SnapshotName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (PackageId != null ? PackageId.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (PackageVersion != null ? PackageVersion.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (ProjectId != null ? ProjectId.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
