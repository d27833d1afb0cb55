/*
 * Imports projects by running the base conversion and then rewriting each reference through the
 * import's identity map. The references are the lifecycle, project group, variable set, deployment
 * process, logo attachment, release-creation channel and included library variable sets. It also
 * inserts a default channel for the project into the destination transaction when channels are not
 * being imported and the project has none.
 */
using System.Linq;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class ProjectImporter : ConventionBasedImporter<Project, ProjectValidator>
    {
        protected override Project Convert(ImportedDocument source, ImportContext context, string id, Project existing)
        {
            var converted = base.Convert(source, context, id, existing);

            converted.ChangeLifecycleId(context.IdentityMap.Remap(converted.LifecycleId));
            converted.ChangeProjectGroupId(context.IdentityMap.Remap(converted.ProjectGroupId));
            converted.ChangeVariableSetId(context.IdentityMap.Remap(converted.VariableSetId));
            converted.ChangeDeploymentProcessId(context.IdentityMap.Remap(converted.DeploymentProcessId));

            // Runs after the project's own references are remapped, and looks up channels by the
            // destination id passed in.
            CreateDefaultChannelIfMissing(converted, context, id);

            if (converted.LogoAttachmentKey != null)
                converted.ChangeLogo(context.IdentityMap.Remap(converted.LogoAttachmentKey), converted.LogoAttachmentMimeType);
            else
            {
                // With no stored logo key, it looks for an attachment imported under a path built
                // from the source id: SourceId "Projects-1" gives "attachments/projects-1/logo".
                // If the identity map knows that path, the logo is set with a JPEG mime type.
                var key = "attachments/" + source.SourceId.ToLowerInvariant() + "/logo";
                var logoAttachmentKey = context.IdentityMap.RemapOptional(key);
                if (logoAttachmentKey != null) converted.ChangeLogo(new LogoAttachmentKey(logoAttachmentKey), new LogoAttachmentMimeType("image/jpeg"));
            }

            // Projects with no release creation strategy, or one with an empty channel id, are
            // left untouched.
            if (!string.IsNullOrEmpty(converted.ReleaseCreationStrategy?.ChannelId))
                converted.ReleaseCreationStrategy.ChannelId = context.IdentityMap.Remap(converted.ReleaseCreationStrategy.ChannelId);

            // Remaps the included library variable set ids; the return value is not used.
            context.IdentityMap.Remap(converted.IncludedLibraryVariableSetIds);

            return converted;
        }

        public void CreateDefaultChannelIfMissing(Project project, ImportContext context, string id)
        {
            // Returns early when the identity map holds any Channel identity with a source id,
            // because channels then come over from the source.
            if (context.IdentityMap.Identities.Any(c => c.DocumentType.IsEquivalentTo(typeof (Channel)) && c.SourceId != null))
                return;

            // Also returns when the destination already has a channel for this project id.
            if (context.Transaction.Query<Channel>().Where("[ProjectId] = @projectId").Parameter("projectID", id).Count() > 0) return;

            var channel = Channel.DefaultChannel(project.SpaceId, project.Id.ToProjectId(), context.Transaction.AllocateId(typeof(Channel)).ToChannelId());
            context.Transaction.Insert(channel);
        }
    }
}
