/*
 * Reads and writes the three schema versions for a Git-persisted project. The server version is
 * the highest version among the injected migration steps. The project version comes from the
 * project's stored Git persistence settings. The branch version is parsed from a version OCL file
 * in the branch's virtual file system, looked up under a primary name and then a fallback name.
 * Loading combines these into a GitSchemaVersion, which validates them; saving raises the stored
 * project version if needed and rewrites the branch file.
 */
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Git.Schema.Exceptions;
using Octopus.Core.Git.Schema.Steps;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Features.Projects;
using Serilog;

namespace Octopus.Core.Git.Schema
{
    public class GitSchemaVersionProvider : IGitSchemaVersionProvider
    {
        /// <summary>
        /// Writes always go to this name; the fallback name is only ever read.
        /// </summary>
        public const string VersionFileName = "schema_version.ocl";
        public const string FallbackVersionFileName = "schema-version.ocl";

        readonly IDocumentStore<Project, string> projectDocumentStore;
        private readonly ICollection<IMigrationStep> migrationSteps;
        private readonly IOclSerializer oclSerializer;
        private readonly ILogger logger;

        public GitSchemaVersionProvider(
            IDocumentStore<Project, string> projectDocumentStore,
            ICollection<IMigrationStep> migrationSteps,
            IOclSerializer oclSerializer,
            ILogger logger)
        {
            this.projectDocumentStore = projectDocumentStore.AsSystemRunner();
            this.migrationSteps = migrationSteps;
            this.oclSerializer = oclSerializer;
            this.logger = logger;
        }
        
        /// <summary>
        /// This is the strict variant: it fails with a DomainException when neither version file
        /// exists, rather than treating the branch as version 0.
        /// </summary>
        public async Task<IGitSchemaVersion> LoadSchemaVersionsWithFileCheck(ProjectId projectId, 
            IVirtualFileSystemOperation fileSystemOperation, CancellationToken cancellationToken)
        {
            var filename = await GetSchemaVersionFileName(fileSystemOperation, cancellationToken);
            if (filename == null)
                throw new DomainException($"The file '{VersionFileName}' does not exist in the Git repository.");

            return await LoadSchemaVersions(projectId, fileSystemOperation, filename, cancellationToken);
        }
        
        /// <summary>
        /// This is the lenient variant: a branch with no version file is reported as branch version
        /// 0.
        /// </summary>
        public async Task<IGitSchemaVersion> LoadSchemaVersions(
            ProjectId projectId, 
            IVirtualFileSystemOperation fileSystemOperation, 
            CancellationToken cancellationToken)
        {
            var filename = await GetSchemaVersionFileName(fileSystemOperation, cancellationToken);
            return await LoadSchemaVersions(projectId, fileSystemOperation, filename, cancellationToken);
        }

        /// <summary>
        /// Returns the primary name if that file exists, otherwise the fallback name, otherwise
        /// null; the primary wins when both exist.
        /// </summary>
        private async Task<string?> GetSchemaVersionFileName(IVirtualFileSystemOperation fileSystemOperation,
            CancellationToken cancellationToken)
        {
            if (await fileSystemOperation.FileExists(VersionFileName, cancellationToken))
                return VersionFileName;
            
            logger.Debug("Couldn't find {SchemaVersionFileName}, checking {FallbackSchemaVersionFileName}",
                VersionFileName, FallbackVersionFileName);
            
            if (await fileSystemOperation.FileExists(FallbackVersionFileName, cancellationToken))
                return FallbackVersionFileName;
            
            return null;
        }
        
        async Task<IGitSchemaVersion> LoadSchemaVersions(
            ProjectId projectId, 
            IVirtualFileSystemOperation fileSystemOperation, 
            string? verifiedFileNameOrNull,
            CancellationToken cancellationToken)
        {
            var serverSchemaVersion = GetServerSchemaVersion();
            var projectLatestSchemaVersion = await GetProjectLatestSchemaVersion(projectId, cancellationToken);
            // A null name means there is no version file, so the branch counts as version 0
            // without reading anything.
            var branchSchemaVersion = verifiedFileNameOrNull == null
                ? 0
                : await GetBranchSchemaVersion(fileSystemOperation, verifiedFileNameOrNull, cancellationToken);
            // The constructor throws GitSchemaException if the project or branch version is above
            // the server version.
            return new GitSchemaVersion(serverSchemaVersion, projectLatestSchemaVersion, branchSchemaVersion);
        }

        public async Task SetSchemaVersion(ProjectId projectId, IVirtualFileSystemOperation fileSystemOperation, IGitSchemaVersion version, CancellationToken cancellationToken)
        {
            var project = await LoadProject(projectId, cancellationToken);
            // The cast assumes Git persistence; a project with other persistence settings throws
            // InvalidCastException here.
            var projectGitSettings = (GitPersistenceSettings) project.PersistenceSettings;

            // This is saved a little differently server instances used to compare against the branch version 
            // not the latest version
            if (projectGitSettings.LatestSchemaVersion < version.ProjectVersion)
            {
                // Only a higher value is stored, and the store is only updated in that case, so
                // the stored project version never goes down.
                projectGitSettings.LatestSchemaVersion = version.ProjectVersion;
                await projectDocumentStore.Update(project, cancellationToken);
            }

            // The branch file is written on every call, even when its version is unchanged, and
            // always under the primary file name.
            await SetBranchSchemaVersion(fileSystemOperation, version.BranchVersion, cancellationToken);
        }

        int GetServerSchemaVersion()
        {
            // Max over an empty step collection throws InvalidOperationException, so at least one
            // step must be registered.
            return migrationSteps.Max(s => s.GetVersion());
        }
        
        async Task<int> GetProjectLatestSchemaVersion(ProjectId projectId, CancellationToken cancellationToken)
        {
            var project = await LoadProject(projectId, cancellationToken);
            var projectGitSettings = (GitPersistenceSettings) project.PersistenceSettings;
            return projectGitSettings.LatestSchemaVersion;
        }

        async Task<Project> LoadProject(ProjectId projectId, CancellationToken cancellationToken)
        {
            return await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);
        }

        async Task<int> GetBranchSchemaVersion(IVirtualFileSystemOperation fileSystemOperation, string verifiedFileName, CancellationToken cancellationToken)
        {
            if (verifiedFileName == null)
               throw new ArgumentNullException(nameof(verifiedFileName));
            
            var ocl = await fileSystemOperation.GetFileText(verifiedFileName, cancellationToken);
            // Both a null text result and an empty file are rejected, since neither has a version
            // to parse.
            if (string.IsNullOrEmpty(ocl))
                throw new DomainException($"The file '{verifiedFileName}' is empty in the Git repository.");

            try
            {
                var schemaVersion = oclSerializer.Deserialize<BranchSchemaVersion>(ocl);
                return schemaVersion.Version;
            }
            catch (OclException ex)
            {
                // Parse failures are rethrown as GitSchemaException, keeping the serializer's
                // message.
                throw new GitSchemaException([$"Octopus OCL schema was unable to be determined. Contents of version file '{verifiedFileName}' were not in the expected format. {ex.Message}"]);
            }
        }

        private async Task SetBranchSchemaVersion(IVirtualFileSystemOperation fileSystemOperation, int version, CancellationToken cancellationToken)
        {
            var schemaVersion = new BranchSchemaVersion() { Version = version };
            var ocl = oclSerializer.Serialize(schemaVersion);
            await fileSystemOperation.WriteFile(VersionFileName, ocl, cancellationToken);
        }
    }

    /// <summary>
    /// Shape of the branch version file: a single Version value serialized to and from OCL.
    /// </summary>
    public class BranchSchemaVersion
    {
        public int Version { get; set; }
    }
}
