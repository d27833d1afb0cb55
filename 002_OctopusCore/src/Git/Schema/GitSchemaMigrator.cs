/*
 * Brings a project's Git-stored configuration up to the current schema by running the steps of a
 * migration manifest against a shared MigrationContext. Serializer steps run first, and then the
 * whole manifest is walked in order. The resulting context.Version is written back through the
 * version provider. Any step failure is rewrapped as a migration exception naming the step's
 * version.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Ocl;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Git.Schema.Exceptions;
using Octopus.Core.Git.Schema.Steps;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Serilog;

namespace Octopus.Core.Git.Schema
{
    public class GitSchemaMigrator : IGitSchemaMigrator
    {
        readonly IMigrationManifestProvider migrationManifestProvider;
        readonly IGitSchemaVersionProvider gitSchemaVersion;
        readonly IOclSerializer oclSerializer;
        readonly ILogger logger;

        public GitSchemaMigrator(IMigrationManifestProvider migrationManifestProvider,
            IGitSchemaVersionProvider gitSchemaVersion,
            IOclSerializer oclSerializer,
            ILogger logger)
        {
            this.migrationManifestProvider = migrationManifestProvider;
            this.gitSchemaVersion = gitSchemaVersion;
            this.oclSerializer = oclSerializer;
            this.logger = logger;
        }

        public async Task Migrate(ProjectId projectId,
            SpaceId spaceId,
            GitPersistenceSettings persistenceSettings,
            GitRef gitRef,
            IVirtualFileSystemOperation fileSystemOperation,
            bool newProject,
            CancellationToken cancellationToken)
        {
            // Declared before the local function so it can be captured; it is assigned below
            // before MigrateInternal is first called.
            MigrationContext context;
            // Runs or skips one manifest entry, then by default records the step's version on the
            // context even when the step was skipped, so the version still advances past it.
            async Task MigrateInternal(MigrationManifestEntry entry, bool incrementVersion = true)
            {
                var step = entry.Step;
                var migrationName = step.GetType().Name;
                try
                {
                    if (entry.Skip)
                    {
                        logger.Information("Skipping migration {MigrationName} against {ProjectId} on ref {GitRef}. Reason: {Reason}",
                            step.GetType().Name, projectId, gitRef, entry.SkipReason);
                    }
                    else
                    {
                        logger.Information("Executing migration {MigrationName} against {ProjectId} on ref {GitRef}",
                            migrationName, projectId, gitRef);
                        await step.Execute(context, cancellationToken);
                    }

                    if (incrementVersion)
                    {
                        context.Version.SetVersion(step.GetVersion());
                    }
                }
                catch (AggregateDomainException ex)
                {
                    // Multi-message domain errors keep their message list; this catch must stay
                    // ahead of the general catch, which wraps everything else.
                    throw ConvertToAggregateGitSchemaMigrationException(step, ex);
                }
                catch (Exception ex)
                {
                    throw ConvertToGitSchemaMigrationException(step, ex);
                }
            }

            var manifest = await migrationManifestProvider.GetManifest(projectId, fileSystemOperation, cancellationToken);

            // Loaded twice and passed to the context as separate original and working values; only
            // context.Version is updated by MigrateInternal and saved at the end.
            var originalVersion = await gitSchemaVersion.LoadSchemaVersions(projectId, fileSystemOperation, cancellationToken);
            var version = await gitSchemaVersion.LoadSchemaVersions(projectId, fileSystemOperation, cancellationToken);

            context = new MigrationContext(newProject,
                projectId,
                spaceId,
                persistenceSettings,
                gitRef,
                originalVersion,
                version,
                oclSerializer,
                fileSystemOperation);

            // Serializer migration steps run ahead of the rest of the manifest, without updating
            // the version.
            foreach (var entry in manifest.Where(m => m.Step is OclSerializerMigrationStep))
            {
                await MigrateInternal(entry, false);
                // Records why the entry is to be skipped in the full pass below; that pass still
                // sets the version for it.
                entry.SetSkipReason("serialization migration already run");
            }

            foreach (var entry in manifest)
            {
                await MigrateInternal(entry);
            }

            // Reached only if every entry succeeded, since any step failure throws out of Migrate
            // first.
            await gitSchemaVersion.SetSchemaVersion(projectId, fileSystemOperation, context.Version, cancellationToken);
        }

        public static AggregateGitSchemaMigrationException ConvertToAggregateGitSchemaMigrationException(IMigrationStep step, AggregateDomainException exception)
        {
            // Exception message should match format of all others (migration step name + exception title + list of messages), so add a migration title
            var exceptionTitle = $"Failed to execute migration {step.GetVersion()}";
            // With a step version of 3 and a title "Invalid OCL", the title becomes "Failed to
            // execute migration 3: Invalid OCL"; a null title leaves just the prefix.
            if (exception.ErrorMessageTitle != null)
                exceptionTitle += $": {exception.ErrorMessageTitle}";

            return new AggregateGitSchemaMigrationException(exception.Messages, exceptionTitle);
        }

        /// <summary>
        /// Keeps the original exception as the inner exception and appends its message after the
        /// step version.
        /// </summary>
        public static GitSchemaMigrationException ConvertToGitSchemaMigrationException(IMigrationStep step, Exception exception)
        {
            return new GitSchemaMigrationException($"Failed to execute migration {step.GetVersion()}: {exception.Message}", exception);
        }
    }
}
