/*
 * Vetoes creating or updating a lifecycle when the principal lacks deployment-create rights for an
 * environment that a phase deploys to automatically. CanCreate and CanUpdate both call
 * ValidateChanges with a check scoped to "projects-*". ValidateChanges collects every failing
 * environment and reports them together in one veto message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.ModelRestrictionMap.LifecycleRestrictions
{
    public class ProjectsWithAutoDeployRuleMustBeDeployableRestriction : Restriction<Lifecycle>
    {
        public override RestrictionResult CanCreate(Lifecycle model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return ValidateChanges(model, environmentId => CanDeployTo(principal, environmentId), queryExecutor);
        }

        public override RestrictionResult CanUpdate(Lifecycle model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return ValidateChanges(model, environmentId => CanDeployTo(principal, environmentId), queryExecutor);
        }

        AuthorizationResult CanDeployTo(ISinglePartitionPrincipal principal, string environmentId)
        {
            return principal.CheckAuthorizedFor(Permission.DeploymentCreate, "projects-*", environmentId);
        }

        /// <summary>
        /// Public and static, so the caller supplies the permission check. queryExecutor is used
        /// only to turn failing ids into readable names. A lifecycle with no automatic targets is
        /// allowed.
        /// </summary>
        public static RestrictionResult ValidateChanges(Lifecycle model, Func<string, AuthorizationResult> canDeployTo, IQueryExecutor queryExecutor)
        {
            var problems = new List<string>();

            foreach (var phase in model.Phases)
            {
                foreach (var environmentId in phase.AutomaticDeploymentTargets)
                {
                    if (!canDeployTo(environmentId).IsAuthorized)
                    {
                        var environment = queryExecutor.Load<DeploymentEnvironment>(environmentId);

                        // If an environment id does not load, the raw id is reported instead, so
                        // every failing target still appears in the message.
                        problems.Add(environment != null ? environment.Name : environmentId);
                    }
                }
            }

            if (problems.Any())
            {
                // Example: with two failing environments named A and B, the message lists them
                // joined with "or".
                return RestrictionResult.Veto(
                    $"You do not have permission to configure automatic deployments to {problems.ReadableJoin("or")}. Please contact your Octopus administrator. Missing permission: {Permission.DeploymentCreate}."
                );
            }

            return RestrictionResult.Allow();
        }
    }
}
