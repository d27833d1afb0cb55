/*
 * Imports deployment documents into the destination database. Each source deployment is matched to
 * a stored one by a key built from its creation time in UTC ticks and its name, and is owned by
 * its project. Filter drops deployments older than the context's cutoff before any conversion.
 * Convert remaps every foreign id through the shared identity map and fills in a missing channel
 * from the release, then from the project's channels, and as a last resort from a newly inserted
 * default channel. It keeps the stored creation time on re-import and returns null while a
 * required reference is still missing.
 */
using System.Linq;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.DocumentImporters
{
    public class DeploymentImporter : ConventionBasedImporter<Deployment, DeploymentValidator>
    {
        /// <summary>
        /// Binds the type name recorded under the "CalvaDor" assembly to the local DeploymentState
        /// type, so stored documents naming it can be read; as a static constructor it runs once,
        /// before the class is first used.
        /// </summary>
        static DeploymentImporter()
        {
            TypeConversionBinder.Instance.RegisterTypeConversion("CalvaDor",
                "CalvaDor.Orchestration.Deploy.DeploymentState",
                typeof(DeploymentState));
        }

        /// <summary>
        /// Key example: Created with UtcTicks 637000000000000000 and Name "Deploy 1" gives
        /// "637000000000000000_Deploy 1"; OwnerId is the project id string, or null when the
        /// deployment has no project.
        /// </summary>
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var deployment = source.As<Deployment>();
            var owner = deployment.ProjectId;
            var key = MakeKey(deployment.Created.UtcTicks, deployment.Name);
            return new KeyAndOwner
            {
                Key = key,
                OwnerId = owner?.Value
            };
        }


        /// <summary>
        /// Must build the key exactly as GetKeyForSource does; if the two drift apart, no stored
        /// deployment is matched and each re-import adds duplicates.
        /// </summary>
        public override string GetKeyForDestination(IRelationalTransaction transaction, Deployment destination)
        {
            return MakeKey(destination.Created.UtcTicks, destination.Name);
        }

        /// <summary>
        /// Joins the values' string forms with underscores; a null value contributes an empty
        /// string, so the separator still appears.
        /// </summary>
        protected static string MakeKey(params object[] objects)
        {
            return string.Join("_", objects);
        }

        public override bool Filter(ImportedDocument source, ImportContext context)
        {
            var deployment = source.As<Deployment>();

            // Only strictly older deployments are skipped and counted as SkippedTooOld; one
            // created exactly at Oldest is kept.
            if (context.Oldest > deployment.Created)
            {
                context.Result.Increment(ReplaceStatus.SkippedTooOld, "Deployment");
                return false;
            }
            return true;
        }

        protected override Deployment Convert(ImportedDocument source, ImportContext context, string id, Deployment existing)
        {
            var deployment = base.Convert(source, context, id, existing);
            deployment.ProjectId = RemapOrLogWarning(context, deployment.ProjectId, source.SourceId);
            deployment.ReleaseId = RemapOrLogWarning(context, deployment.ReleaseId, source.SourceId);
            deployment.EnvironmentId = RemapOrLogWarning(context, deployment.EnvironmentId, source.SourceId);
            // ManifestVariableSetId goes through RemapOptional and, like TenantId and
            // DeploymentProcessId, is not among the required references checked below.
            deployment.ManifestVariableSetId = context.IdentityMap.RemapOptional(deployment.ManifestVariableSetId);
            deployment.TaskId = RemapOrLogWarning(context, deployment.TaskId, source.SourceId);
            deployment.ChannelId = RemapOrLogWarning(context, deployment.ChannelId, source.SourceId);
            deployment.TenantId = RemapOrLogWarning(context, deployment.TenantId, source.SourceId);
            // Runs after the remapping above, so the release and project ids it queries with are
            // destination ids.
            AssignMissingChannel(deployment, context);
            if (deployment.DeploymentProcessId != null)
                deployment.DeploymentProcessId = RemapOrLogWarning(context, deployment.DeploymentProcessId, source.SourceId);

            // On re-import the stored creation time wins over the source one.
            if (existing != null)
                deployment.Created = existing.Created;

            if (string.IsNullOrEmpty(deployment.DeployedBy))
            {
                deployment.DeployedBy = User.SystemUser.Username;
                Log.Warn($"  Deployment '{deployment.Name}' ({source.SourceId}) was missing the DeployedBy username so it has been set as the SystemUser");
            }

            // Names each required reference that is still null after remapping and channel
            // assignment; for example, a null ReleaseId and ChannelId give ["release", "channel"],
            // and the deployment is skipped.
            var required = new[] { new { item = (object)deployment.ProjectId, name = "project" },
                new { item = (object)deployment.ReleaseId, name = "release" },
                new { item = (object)deployment.EnvironmentId, name = "environment" },
                new { item = (object)deployment.TaskId, name = "task" },
                new { item=(object)deployment.ChannelId,name = "channel" }}.Where(x => x.item == null).Select(x => x.name).ToArray();

            if (required.Any())
            {
                Log.Warn("  Skipping " + source.SourceId + " because it is missing: " + required.ReadableJoin());
                return null;
            }

            return deployment;
        }

        /// <summary>
        /// Fallbacks in order: a channel already set, the channel of the single matching release,
        /// the project's only channel, the project's channel flagged IsDefault, and finally a new
        /// default channel when the project has none.
        /// </summary>
        private void AssignMissingChannel(Deployment deployment, ImportContext context)
        {
            if (!string.IsNullOrWhiteSpace(deployment.ChannelId?.Value)) return;
            if (string.IsNullOrEmpty(deployment.ReleaseId?.Value))
            {
                Log.WarnFormat("   Could not assign deployment {0} to a channel because the release id is empty.",
                               deployment.Id);
                return;
            }
            // Queries the destination transaction, so the release must already be written there.
            var releases = context.Transaction.Query<Release>().Where("Id = @releaseId").Parameter("releaseId", deployment.ReleaseId).ToList();
            if (releases.Count == 1)
            {
                deployment.ChannelId = releases.Single().ChannelId;
                return;
            }

            if (string.IsNullOrEmpty(deployment.ProjectId?.Value))
            {
                Log.WarnFormat("   Could not assign deployment {0} to a channel because the project id is empty.",
                               deployment.Id);
                return;
            }
            var channels = context.Transaction.Query<Channel>().Where("ProjectId = @projectId").Parameter("projectId", deployment.ProjectId).ToList();
            if (channels.Count == 1)
            {
                var channel = channels.Single();
                deployment.ChannelId = channel.Id.ToChannelId();
                return;
            }
            // With several channels and none flagged IsDefault, the channel stays null and Convert
            // skips the deployment; SingleOrDefault throws if more than one is flagged.
            if (channels.Count > 1)
            {
                var channel = channels.SingleOrDefault(c => c.IsDefault);
                if (channel == null)
                {
                    return;
                }
                deployment.ChannelId = channel.Id.ToChannelId();
                return;
            }
            // Allocates a fresh channel id and inserts the channel in the same transaction, so
            // later deployments of this project find it through the query above.
            var defaultChannel = Channel.DefaultChannel(deployment.SpaceId, deployment.ProjectId, context.Transaction.AllocateId(typeof(Channel)).ToChannelId());
            context.Transaction.Insert(defaultChannel);
            deployment.ChannelId = defaultChannel.Id.ToChannelId();

        }
    }
}
