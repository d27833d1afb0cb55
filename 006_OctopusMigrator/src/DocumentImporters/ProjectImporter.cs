using System.Linq;
using Nevermore;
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

            converted.LifecycleId = context.IdentityMap.Remap(converted.LifecycleId);
            converted.ProjectGroupId = context.IdentityMap.Remap(converted.ProjectGroupId);
            converted.VariableSetId = context.IdentityMap.Remap(converted.VariableSetId);
            converted.DeploymentProcessId = context.IdentityMap.Remap(converted.DeploymentProcessId);

            CreateDefaultChannelIfMissing(converted, context, id);

            if (converted.LogoAttachmentKey != null)
                converted.LogoAttachmentKey = context.IdentityMap.Remap(converted.LogoAttachmentKey);
            else
            {
                var key = "attachments/" + source.SourceId.ToLowerInvariant() + "/logo";
                converted.LogoAttachmentKey = context.IdentityMap.RemapOptional(key);
                if (converted.LogoAttachmentKey != null) converted.LogoAttachmentMimeType = "image/jpeg";
            }

            if (!string.IsNullOrEmpty(converted.ReleaseCreationStrategy?.ChannelId))
                converted.ReleaseCreationStrategy.ChannelId = context.IdentityMap.Remap(converted.ReleaseCreationStrategy.ChannelId);

            context.IdentityMap.Remap(converted.IncludedLibraryVariableSetIds);

            return converted;
        }

        public void CreateDefaultChannelIfMissing(Project project, ImportContext context, string id)
        {
            if (context.IdentityMap.Identities.Any(c => c.DocumentType.IsEquivalentTo(typeof (Channel)) && c.SourceId != null))
                return;

            if (context.Transaction.Query<Channel>().Where("[ProjectId] = @projectId").Parameter("projectID", id).Count() > 0) return;

            var channel = Channel.DefaultChannel(project.Id);
            context.Transaction.Insert(channel);
        }
    }
}
