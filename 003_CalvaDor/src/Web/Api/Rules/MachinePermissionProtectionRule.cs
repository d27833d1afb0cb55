/*
 * Before a machine resource is mapped, compares the stored environment list with the submitted
 * one. The current principal must hold both machine view and machine edit permission for every
 * environment being added or removed. The first failing check sets a bad request veto and ends the
 * loop.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Api.Rules
{
    public class MachinePermissionProtectionRule : PersistenceRule<Machine, MachineResource>
    {
        public IRelationalTransaction Transaction { get; set; }

        public override string Description
        {
            get { return "Ensures data integrity based on the user's team permissions (nothing added/removed that shouldn't be)."; }
        }

        protected override void BeforeMap(Machine model, MachineResource resource, ISpecialRuleContext context)
        {
            base.BeforeMap(model, resource, context);

            var added = model.EnvironmentIds.Except(resource.EnvironmentIds);
            var removed = resource.EnvironmentIds.Except(model.EnvironmentIds);
            // Together the two Except results form the symmetric difference. Example: stored
            // [e1,e2] and submitted [e2,e3] give [e1,e3]; unchanged e2 is not checked.
            var changedEnvironments = added.Union(removed).ToArray();

            foreach (var changedEnvironment in changedEnvironments)
            {
                // Each changed environment is checked together with wildcard project, project
                // group and tenant scopes.
                var scopesToCheck = new[] {changedEnvironment, "projects-*", "projectgroups-*", "tenants-*"};
                // View is tested before edit, so the message names which permission is missing.
                if (!OctopusPrincipal.Current.IsAuthorizedFor(Permission.MachineViewForEnvironment, scopesToCheck))
                {
                    context.VetoResponse = ErrorResponse.BadRequest(
                        "You are attempting to add or remove environments that your environment view permission is not scoped for.");
                    return;
                }

                if (!OctopusPrincipal.Current.IsAuthorizedFor(Permission.MachineEdit, scopesToCheck))
                {
                    context.VetoResponse = ErrorResponse.BadRequest(
                        "You are attempting to add or remove environments that your machine edit permission is not scoped for.");
                    return;
                }
            }
        }
    }
}
