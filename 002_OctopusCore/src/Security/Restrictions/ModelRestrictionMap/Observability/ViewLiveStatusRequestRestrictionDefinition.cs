/*
 * Lets a principal view live status only with a DeploymentView grant that matches the request's
 * project, environment and tenant. Editing, creating and deleting such a request are kept for the
 * system.
 */
using System;
using System.Linq.Expressions;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.Observability
{
    public class ViewLiveStatusRequestRestrictionDefinition : SpaceDocumentRestrictionDefinition<ViewLiveStatusRequest, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ViewLiveStatusRequest, string> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(
                conventions => conventions.View(Resources.Permission.DeploymentView)
                    .OnlySystemCanEdit()
                    .OnlySystemCanCreate()
                    .OnlySystemCanDelete(),
                scoping => scoping
                    .Project((ViewLiveStatusRequest r) => r.ProjectId)
                    .Environment((ViewLiveStatusRequest r) => r.EnvironmentId)
                    .Tenant((ViewLiveStatusRequest r) => r.TenantId));
        }
    }
}
