/*
 * After mapping and before storing, raises an action template's Version by one on every pass
 * through this rule, so saving version 4 stores version 5.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class ActionTemplateVersionWillBeIncremented : PersistenceRule<ActionTemplate, ActionTemplateResource>
    {
        public override string Description => "The template version will be incremented, forcing users of the template to update.";

        protected override void AfterMapBeforeStore(ActionTemplate model, ActionTemplateResource resource, ISpecialRuleContext context)
        {
            model.Version++;
        }
    }
}
