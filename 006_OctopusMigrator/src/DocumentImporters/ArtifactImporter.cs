/*
 * Imports artifacts, matched by file name plus creation time in UTC ticks. Conversion remaps the
 * environment, project and tenant ids. If a required reference comes back null, the artifact is
 * skipped: a warning is logged, the missing-dependency count is raised, and null is returned in
 * place of the document.
 */
using System;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.DocumentImporters
{
    public class ArtifactImporter : ConventionBasedImporter<Artifact, ArtifactValidator>
    {
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var artifact = source.As<Artifact>();
            return new KeyAndOwner
            {
                Key = MakeKey(artifact),
                OwnerId = null
            };
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, Artifact destination)
        {
            return MakeKey(destination);
        }

        private string MakeKey(Artifact artifact)
        {
            // UtcTicks makes the key independent of the stored offset, so the same instant
            // recorded in any time zone yields the same file name and tick suffix.
            return artifact.Filename + "_" + artifact.Created.UtcTicks;
        }

        protected override Artifact Convert(ImportedDocument source, ImportContext context, string id, Artifact existing)
        {
            var converted = base.Convert(source, context, id, existing);
            // The tenant id is saved before remapping so that a failed tenant remap can be told
            // apart from an artifact that never had a tenant.
            var originalTenantId = converted.TenantId;

            converted.EnvironmentId = RemapOrLogWarning(context, converted.EnvironmentId, source.SourceId);
            converted.ProjectId = RemapOrLogWarning(context, converted.ProjectId, source.SourceId);
            converted.TenantId = RemapOrLogWarning(context, originalTenantId, source.SourceId);

            var numberOfRelatedDocumentIdsMap = 0; // the model's Artifact no longer holds related document ids

            // Each entry pairs a failure test with a readable name, and only the names of failed
            // entries are kept for the warning. A null tenant counts as missing only when the
            // source artifact had one.
            var missingDependencies = new[]
            {
                new
                {
                    failed = converted.ProjectId == null,
                    name = "project"
                },
                new
                {
                    failed = converted.EnvironmentId == null,
                    name = "environment"
                },
                new
                {
                    failed = converted.TenantId == null && originalTenantId != null,
                    name = "tenant"
                },
                new
                {
                    failed = numberOfRelatedDocumentIdsMap == 1,
                    name = numberOfRelatedDocumentIdsMap + " related document"
                },
                new
                {
                    failed = numberOfRelatedDocumentIdsMap > 1,
                    name = numberOfRelatedDocumentIdsMap + " related documents"
                }
            }.Where(x => x.failed).Select(x => x.name).ToArray();

            if (missingDependencies.Any())
            {
                Log.Warn("  Skipping " + source.SourceId + " because it is missing: " + missingDependencies.ReadableJoin());
                context.Result.Increment(ReplaceStatus.MissingDependencies, "Artifact");

                // Null is returned after both the warning and the MissingDependencies count for
                // Artifact have been recorded.
                return null;
            }

            return converted;
        }
    }
}
