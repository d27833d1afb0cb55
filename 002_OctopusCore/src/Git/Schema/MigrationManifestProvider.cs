using Octopus.Core.Git.Schema.Steps;
using Octopus.Core.Git.Transactions;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Git.Schema
{
    public class MigrationManifestProvider(ICollection<IMigrationStep> allSteps, IGitSchemaVersionProvider gitSchemaVersionProvider)
        : IMigrationManifestProvider
    {
        /// <summary>
        /// Duplicate registrations of the same step type are dropped and the rest sorted by
        /// version, so the manifest runs in ascending order.
        /// </summary>
        readonly ICollection<IMigrationStep> allSteps = allSteps
            .DistinctBy(s => s.GetType().FullName)
            .OrderBy(s => s.GetVersion())
            .ToList();

        public async Task<MigrationManifest> GetManifest(ProjectId projectId,
            IVirtualFileSystemOperation fileSystemOperation, CancellationToken cancellationToken)
        {
            var gitSchemaVersion = await gitSchemaVersionProvider.LoadSchemaVersions(projectId, fileSystemOperation, cancellationToken);
            
            
            var initializingProject = gitSchemaVersion.ProjectVersion == 0;
            // Starts after the lower of the two versions, so a branch ahead of the project still
            // revisits the steps in between. Those steps are then filtered per step below.
            var minVersion = Math.Min(gitSchemaVersion.ProjectVersion, gitSchemaVersion.BranchVersion);
            // If we're migrating a project to git for the first time from database to git, we should migrate all the way up to branch version.
            // This means, if a migration for a database -> git is no longer required, but we can store the project OCL differently e.g. a deployment
            // process has a different structure, we can do that now with the branch. 
            // We could reconsider this specific line in the future if we want to lean towards migrating to the server git version repeatedly, but
            // this is optimized to maintain branch consistency with the OCL contained within.
            var maxVersion = gitSchemaVersion is { ProjectVersion: 0, BranchVersion: > 0 }
                ? gitSchemaVersion.BranchVersion
                : gitSchemaVersion.ServerVersion;
            
            
            var manifest = new MigrationManifest();

            var migrationSteps = allSteps
                .Where(s => s.GetVersion() > minVersion && s.GetVersion() <= maxVersion)
                .ToArray();

            if (!migrationSteps.Any())
                return manifest;

            foreach (var step in migrationSteps)
            {
                // Looks at every step in the range, including later ones, so an import can be
                // dropped when a later step removes the same file.
                var removingDocument = migrationSteps.Any(s => s.FileName == step.FileName && s is RemoveStep);
                // Only looks at entries already added, meaning earlier steps.
                var manifestEntryRequiresImport =
                    manifest
                        .Select(s => s.Step).Any(
                            s => s is IImportStep && s.FileName == step.FileName);

                var manifestEntry = new MigrationManifestEntry(step);
                manifest.Add(manifestEntry);

                // Cases are checked in order and the first match wins. Reordering them changes
                // which reason is recorded and can change which steps are skipped.
                switch (step)
                {
                    case NoOpStep _:
                        manifestEntry.SetSkipReason("No-op");
                        break;
                    case IImportStep when !initializingProject:
                        manifestEntry.SetSkipReason("Project is not initialising");
                        break;
                    case IImportStep when removingDocument:
                        manifestEntry.SetSkipReason("Document will be removed");
                        break;
                    case IModifyStep when manifestEntryRequiresImport && removingDocument:
                        manifestEntry.SetSkipReason("Document would have been imported and removed");
                        break;
                    // The branch already holds this change; only the project record is behind.
                    case IModifyStep when step.GetVersion() > gitSchemaVersion.ProjectVersion && step.GetVersion() <=
                        gitSchemaVersion.BranchVersion:
                        manifestEntry.SetSkipReason("Migration already executed");
                        break;
                    case IModifyStep when manifestEntryRequiresImport:
                        manifestEntry.SetSkipReason("Document has been imported in this migration run");
                        break;
                    case RemoveStep when manifestEntryRequiresImport:
                        manifestEntry.SetSkipReason("Document never imported");
                        break;
                }
            }

            return manifest;
        }
    }
}
