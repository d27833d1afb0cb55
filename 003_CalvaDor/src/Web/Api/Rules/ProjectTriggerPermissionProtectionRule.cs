/*
 * Guards edits to a project trigger's machine-filter environments so that users cannot remove or
 * add environments they lack EnvironmentView for. It runs before the resource is mapped onto the
 * stored trigger and compares the stored and submitted environment id sets. On a forbidden change
 * it sets a BadRequest veto on the context and returns without touching the model. The
 * environments the user can see are found by applying ScopedPermissionRequiredRule's query
 * customisation to all environments through the injected Transaction.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Triggers;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Api.Rules
{
    public class ProjectTriggerPermissionProtectionRule : PersistenceRule<ProjectTrigger, ProjectTriggerResource>
    {
        public IRelationalTransaction Transaction { get; set; }

        public override string Description => "Ensures data integrity based on the user's team permissions (nothing added/removed that shouldn't be).";

        protected override void BeforeMap(ProjectTrigger model, ProjectTriggerResource resource, ISpecialRuleContext context)
        {
            base.BeforeMap(model, resource, context);

            var filter = model?.Filter as MachineFilter;
            // Only existing triggers whose filter is a MachineFilter are checked; a null model or
            // another filter type passes through.
            if (filter == null) return;

            var modelEnvIds = filter.EnvironmentIds;
            var resourceEnvIds = (resource.Filter as MachineFilterResource).EnvironmentIds;

            // Skipped when the stored list is empty or both lists hold the same ids, ignoring
            // order and duplicates.
            if (modelEnvIds.Any() && !new HashSet<string>(modelEnvIds).SetEquals(resourceEnvIds))
            {
                var envIdsVisibleToUser = new ScopedPermissionRequiredRule(typeof(DeploymentEnvironment), Permission.EnvironmentView).Customize(Transaction.Query<DeploymentEnvironment>(), null).ToList().Select(x => x.Id);
                var envIdsTheyAreTryingToRemove = modelEnvIds.Except(resourceEnvIds).ToList();
                if (envIdsTheyAreTryingToRemove.Any())
                {
                    var envIdsYouCantRemove = envIdsTheyAreTryingToRemove.Except(envIdsVisibleToUser);
                    if (envIdsYouCantRemove.Any())
                    {
                        context.VetoResponse = ErrorResponse.BadRequest(string.Format("You are attempting to remove environments that you do not have permission to view ({0}).", string.Join(",", envIdsYouCantRemove.ToList())));
                        return;
                    }
                }

                var envIdsTheyAreTryingToAdd = resourceEnvIds.Except(envIdsVisibleToUser);
                // Invisible ids that are already stored may stay; e.g. stored {A,B}, submitted
                // {A,B,C}, user sees only A: B is kept, but C is new and invisible, so the request
                // is vetoed.
                if (envIdsTheyAreTryingToAdd.Any(x => !modelEnvIds.Contains(x)))
                {
                    context.VetoResponse =
                        ErrorResponse.BadRequest(string.Format(
                            "You are attempting to add environments that you do not have permission to view ({0}).",
                            string.Join(",", envIdsTheyAreTryingToAdd.ToList())));
                    return;
                }
            }
        }
    }
}
