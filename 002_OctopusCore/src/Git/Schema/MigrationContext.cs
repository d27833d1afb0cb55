/*
 * Carries everything a migration step needs for one run against a project and Git ref:
 * identifiers, the project's Git persistence settings, the serializer, the branch's file system
 * and two version snapshots. The InitializingProject and InitializingRepository flags are both
 * derived from OriginalVersion, not Version, so they describe the state before the run began.
 */
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.Schema
{
    public class MigrationContext
    {
        public MigrationContext(
            bool newProject, 
            ProjectId projectId, 
            SpaceId spaceId,
            GitPersistenceSettings persistenceSettings,
            GitRef gitRef, 
            IGitSchemaVersion originalVersion, 
            IGitSchemaVersion version,
            IOclSerializer oclSerializer, 
            IVirtualFileSystemOperation fileSystemOperation, 
            ProjectTemplateSlug? projectTemplateSlug = null)
        {
            this.NewProject = newProject;
            ProjectId = projectId;
            SpaceId = spaceId;
            PersistenceSettings = persistenceSettings;
            GitRef = gitRef;
            OriginalVersion = originalVersion;
            Version = version;
            OclSerializer = oclSerializer;
            FileSystemOperation = fileSystemOperation;
            ProjectTemplateSlug = projectTemplateSlug;
        }

        public ProjectId ProjectId { get; }
        public SpaceId SpaceId { get; }
        public GitPersistenceSettings PersistenceSettings { get; }
        public GitRef GitRef { get; }
        public IGitSchemaVersion OriginalVersion { get; }
        public IGitSchemaVersion Version { get; }
        public IOclSerializer OclSerializer { get; }
        public IVirtualFileSystemOperation FileSystemOperation { get; }
        public ProjectTemplateSlug? ProjectTemplateSlug { get; }
        public bool NewProject { get; }
        
        /// <summary>
        /// A project version of 0 means the project has not reached any schema version yet;
        /// ImportStep refuses to run unless this is true.
        /// </summary>
        public bool InitializingProject => OriginalVersion.ProjectVersion == 0;
        /// <summary>
        /// A branch version of 0 means the branch had no version file or recorded 0; ImportStep
        /// then takes its data from the database.
        /// </summary>
        public bool InitializingRepository => OriginalVersion.BranchVersion == 0;
    }

    public static class MigrationContextExtensionMethods
    {
        /// <summary>
        /// Reads the file and deserializes it as T; no existence or empty check is made here, so
        /// those cases fall to the file system and the serializer.
        /// </summary>
        public static async Task<T> LoadOclDocument<T>(this MigrationContext context, string fileName, CancellationToken cancellationToken)
        {
            var oclFileContents = await context.FileSystemOperation.GetFileText(fileName, cancellationToken);
            return context.OclSerializer.Deserialize<T>(oclFileContents);
        }
    }
}
