/*
 * Rejects a direct update of an action template derived from a community template, vetoing with a
 * bad request after the resource is mapped onto the model and before it is stored.
 */
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Rules
{
    public class OnlyCustomActionTemplatesCanBeUpdatedDirectly : PersistenceRule<ActionTemplate, ActionTemplateResource>
    {
        public override string Description => "Only custom templates can be directly updated";

        protected override void AfterMapBeforeStore(ActionTemplate model, ActionTemplateResource resource, ISpecialRuleContext context)
        {
            if (model.IsBasedOnCommunityTemplate())
                context.VetoResponse = ErrorResponse.BadRequest(Description);
        }
    }
}
