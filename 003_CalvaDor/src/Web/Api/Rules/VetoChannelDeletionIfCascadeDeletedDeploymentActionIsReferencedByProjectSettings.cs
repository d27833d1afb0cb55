/*
 * Before a channel is mapped, the rule vetoes the change if the project's release-creation trigger
 * or its versioning donor package points at an action scoped solely to this channel. It gathers
 * those action ids from the project and finds the project's current, non-frozen deployment process
 * that relates to the channel. The Bad Request message names which project settings refer to the
 * step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class VetoChannelDeletionIfCascadeDeletedDeploymentActionIsReferencedByProjectSettings : PersistenceRule<Channel, ChannelResource>
    {
        public IOctopusRelationalTransaction Transaction { get; set; }

        public override string Description => string.Empty;

        protected override void BeforeMap(Channel model, ChannelResource resource, ISpecialRuleContext context)
        {
            // The project and process are read with all permissions, so the check sees them
            // whatever the caller's own access.
            var repository = Transaction.AsUserWithAllPermissions();
            var project = repository.LoadRequired<Project>(model.ProjectId);

            var deploymentActionIds = new List<string>();
            var isReferencedByPackageTrigger = false;
            var isReferencedByTenantVersioning = false;

            if (!string.IsNullOrEmpty(project.ReleaseCreationStrategy?.ReleaseCreationPackage?.DeploymentActionId))
            {
                isReferencedByPackageTrigger = true;
                // The flag and the id list describe the project, not a particular action. A
                // reported action is therefore described with every setting that holds an id, even
                // if it matches only one of them.
                deploymentActionIds.Add(project.ReleaseCreationStrategy?.ReleaseCreationPackage?.DeploymentActionId);
            }

            if (!string.IsNullOrEmpty(project.VersioningStrategy?.DonorPackage?.DeploymentActionId))
            {
                isReferencedByTenantVersioning = true;
                deploymentActionIds.Add(project.VersioningStrategy?.DonorPackage?.DeploymentActionId);
            }

            // With neither setting referring to an action, nothing can be affected and no query is
            // needed.
            if (deploymentActionIds.Count == 0)
                return;

            // Filters to the project's non-frozen process whose piped RelatedDocumentIds contain
            // the channel id.
            var deploymentProcess = repository.Query<DeploymentProcess>()
                .Where("OwnerId", UnarySqlOperand.Equal, model.ProjectId)
                .Where("IsFrozen", UnarySqlOperand.Equal, false)
                .LikePipedParameter("RelatedDocumentIds", model.Id)
                .First();

            if (deploymentProcess == null)
                return;

            foreach (var action in deploymentProcess.AllActions)
            {
                // Actions with no channels or with several channels are skipped; only an action
                // scoped to this channel alone is reported.
                if (action.Channels.Count != 1) continue;
                if (!deploymentActionIds.Contains(action.Id)) continue;
                if (action.Channels.Single() != model.Id) continue;
                var stringBuilder = new StringBuilder();
                stringBuilder.AppendLine($"The channel you are about to remove is used by '{action.Name}' step.");
                if (isReferencedByPackageTrigger)
                {
                    stringBuilder.AppendLine("This step is referenced by Automatic Release Creation in the project triggers page.");
                }

                if (isReferencedByTenantVersioning)
                {
                    stringBuilder.AppendLine($"This step is {(isReferencedByPackageTrigger ? "also " : string.Empty)}referenced by the Release Versioning in the project setting page.");
                }

                // For example, if both flags are set the message ends "You need to first update
                // these settings before you can delete it."
                stringBuilder.Append($"You need to first update {(isReferencedByPackageTrigger && isReferencedByTenantVersioning ? "these settings" : "this setting")} before you can delete it.");
                // Each matching action overwrites VetoResponse, so when several match, the last
                // one's message is returned.
                context.VetoResponse = ErrorResponse.BadRequest(stringBuilder.ToString());
            }
        }
    }
}
