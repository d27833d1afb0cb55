/*
 * Vetoes a trigger save when its deploy-latest-release or deploy-new-release action carries tenant
 * tags or variables. Both action kinds are tested for the same two conditions. Any other action
 * class passes this rule with no veto.
 */
using System.Linq;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources.Triggers;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class TriggerConfigurationNotYetSupportedRule : PersistenceRule<ProjectTrigger, Core.Resources.ProjectTriggerResource>
    {
        public const string TenantTagsNotSupported = "TenantTags are not supported yet on scheduled triggers";
        public const string VariablesNotSupported = "Variables are not supported yet on scheduled triggers";

        public override string Description => "Validation for ProjectTrigger that are not fully supported";

        protected override void AfterMapBeforeStore(ProjectTrigger trigger, Core.Resources.ProjectTriggerResource resource, ISpecialRuleContext context)
        {
            if (resource.Action is DeployLatestReleaseActionResource deployLatestReleaseAction)
            {
                if (deployLatestReleaseAction.TenantTags.Any())
                {
                    context.VetoResponse = ErrorResponse.BadRequest(TenantTagsNotSupported);
                }
                // When tags and variables are both present, this veto overwrites the tag veto, so
                // the response names only the variables. A null Variables list is treated the same
                // as an empty one.
                if (deployLatestReleaseAction.Variables != null && deployLatestReleaseAction.Variables.Any())
                {
                    context.VetoResponse = ErrorResponse.BadRequest(VariablesNotSupported);
                    // Returning here has the same effect as leaving the branch, because the other
                    // branch is an else.
                    return;
                }
            }
            else if (resource.Action is DeployNewReleaseActionResource deployNewReleaseAction)
            {
                // This branch applies the same checks with the same precedence: a variables veto
                // replaces a tag veto.
                if (deployNewReleaseAction.TenantTags.Any())
                {
                    context.VetoResponse = ErrorResponse.BadRequest(TenantTagsNotSupported);
                }
                if (deployNewReleaseAction.Variables != null && deployNewReleaseAction.Variables.Any())
                {
                    context.VetoResponse = ErrorResponse.BadRequest(VariablesNotSupported);
                }
            }

        }
    }
}
