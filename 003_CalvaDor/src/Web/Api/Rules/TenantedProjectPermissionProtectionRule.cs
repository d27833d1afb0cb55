/*
 * Stops a tenant update from removing or adding, in any project's environment list, environments
 * the user cannot view. Before mapping, it walks each project in the stored tenant. Where the
 * submitted list for that project differs as a set, it checks removals and then additions against
 * the environments visible under EnvironmentView. The first forbidden change sets a BadRequest
 * veto and ends the check.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Api.Rules
{
    public class TenantedProjectPermissionProtectionRule : PersistenceRule<Tenant, TenantResource>
    {
        public IRelationalTransaction Transaction { get; set; }
        /// <summary>
        /// Left null until some project's environment list changes, then reused for the remaining
        /// projects so that the environments are queried once.
        /// </summary>
        private IEnumerable<string> envIdsVisibleToUser;

        public override string Description => "Ensures data integrity based on the user's team permissions (nothing added/removed that shouldn't be).";

        protected override void BeforeMap(Tenant model, TenantResource resource, ISpecialRuleContext context)
        {
            base.BeforeMap(model, resource, context);

            foreach (var modelKvp in model.ProjectEnvironments)
            {
                var projectId = modelKvp.Key;
                var modelEnvIds = modelKvp.Value;
                // Projects present only in the submitted resource are not visited, because the
                // loop runs over the stored tenant's projects.
                if (resource.ProjectEnvironments.ContainsKey(projectId))
                {
                    var resourceEnvIds = resource.ProjectEnvironments[projectId];

                    if (!new HashSet<string>(modelEnvIds).SetEquals(resourceEnvIds))
                    {
                        if (envIdsVisibleToUser == null)
                        {
                            envIdsVisibleToUser = new ScopedPermissionRequiredRule(typeof(DeploymentEnvironment), Permission.EnvironmentView).Customize(Transaction.Query<DeploymentEnvironment>(), null).ToList().Select(x => x.Id);
                        }
                        // For stored {A,B}, submitted {A,C}, and a user who sees only A and C: B
                        // is removed but invisible, so the request is vetoed before additions are
                        // checked.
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
                        if (envIdsTheyAreTryingToAdd.Any(x => !modelEnvIds.Contains(x)))
                        {
                            context.VetoResponse = ErrorResponse.BadRequest(string.Format("You are attempting to add environments that you do not have permission to view ({0}).", string.Join(",", envIdsTheyAreTryingToAdd.ToList())));
                            return;
                        }
                    }
                }
            }
        }
    }
}
