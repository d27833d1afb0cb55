/*
 * Holds two maps for DeploymentEnvironment. The first scopes each environment by its own Id and
 * sets view, edit and delete permissions with None for create. The second carries only
 * EnvironmentCreate in the create slot.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class DeploymentEnvironmentRestriction : DocumentRestrictions<DeploymentEnvironment>
    {
        public DeploymentEnvironmentRestriction()
        {
            // The environment's own Id serves as its environment scope value.
            AddEnvironmentScopeProperty(m => m.Id);
            AddScopedRestriction(Permission.EnvironmentView, Permission.EnvironmentEdit, None, Permission.EnvironmentDelete);
        }
    }

    public class CreateDeploymentEnvironmentRestriction : DocumentRestrictions<DeploymentEnvironment>
    {
        public CreateDeploymentEnvironmentRestriction()
        {
            // No scope property is registered here, so this map sets the create permission without
            // any environment scope.
            AddScopedRestriction(None, None, Permission.EnvironmentCreate, None);
        }
    }
}
