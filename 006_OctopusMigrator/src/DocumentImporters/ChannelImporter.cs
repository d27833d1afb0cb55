/*
 * Imports project channels, matched by destination project id and channel name. Conversion remaps
 * the project, lifecycle and tenant-tag references. For exports from a database older than 3.1.7,
 * it also rewrites channel rules whose action links hold action names, replacing each name with
 * the id from the destination project's unfrozen deployment process.
 */
using System;
using System.Linq;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class ChannelImporter : ConventionBasedImporter<Channel, ChannelValidator>
    {
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var channel = source.As<Channel>();
            // The source project id is remapped first so that the key matches the one
            // GetKeyForDestination builds from the destination's project id.
            var key = MakeKey(channel.Name, context.IdentityMap.Remap(channel.ProjectId).Value);

            return new KeyAndOwner
            {
                Key = key,
                OwnerId = null,
            };
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, Channel destination)
        {
            return MakeKey(destination.Name, destination.ProjectId.Value);
        }

        private string MakeKey(string channelName, string projectId)
        {
            // For example, project Projects-1 and channel Default give Channel_Projects-1_Default;
            // no case folding is applied.
            return string.Format("Channel_{0}_{1}", projectId, channelName);
        }

        protected override Channel Convert(ImportedDocument source, ImportContext context, string id, Channel existing)
        {
            var converted = base.Convert(source, context, id, existing);

            converted.ProjectId = context.IdentityMap.Remap(converted.ProjectId);
            // Leave null if not specified
            converted.ChangeLifecycleId(context.IdentityMap.Remap(converted.LifecycleId));
            context.IdentityMap.RemapOptional(converted.TenantTags);

            // The comparison uses the exported database version, so 3.1.6 runs the rewrite and
            // 3.1.7 does not.
            if (context.ExportServerMetadata.IsDatabaseEarlierThan(new Version(3, 1, 7)))
            {
                ChangeActionLinkageFromNameToId(converted, context);
            }

            return converted;
        }

        private void ChangeActionLinkageFromNameToId(Channel destination, ImportContext context)
        {
            // Reads the project's deployment process rows with IsFrozen = 0 through the current
            // transaction and maps each enabled action's name to its id. ToDictionary throws if
            // two enabled actions share a name.
            var actionNameToIdMap = context.Transaction.Query<DeploymentProcess>()
                    .Where($"{nameof(DeploymentProcess.OwnerId)} = @projectId AND {nameof(DeploymentProcess.IsFrozen)} = 0")
                    .Parameter("projectId", destination.ProjectId)
                    .ToList()
                    .SelectMany(s => s.AllEnabledActions)
                    .ToDictionary(a => a.Name, a => a.Id);

            foreach (var rule in destination.Rules)
            {
                // Each package link is rebuilt with the action name swapped for its id, keeping
                // the package reference. A name missing from the map makes the indexer throw
                // KeyNotFoundException.
                rule.DeploymentActionPackages = rule.DeploymentActionPackages.Select(a => new DeploymentActionPackage(actionNameToIdMap[a.DeploymentActionId.Value], a.PackageReferenceId?.Value)).ToList();
            }
        }
    }
}
