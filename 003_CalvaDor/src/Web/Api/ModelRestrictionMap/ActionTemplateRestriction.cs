/*
 * Sets up the access restriction for action template documents, or any subtype of ActionTemplate,
 * using scoped permissions.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ActionTemplateRestriction<TActionTemplate> : DocumentRestrictions<TActionTemplate> where TActionTemplate : ActionTemplate
    {
        public ActionTemplateRestriction()
        {
            // The permissions go in view, edit, create, delete order.
            AddScopedRestriction(Permission.ActionTemplateView, Permission.ActionTemplateEdit, Permission.ActionTemplateCreate, Permission.ActionTemplateDelete);
        }
    }
}
