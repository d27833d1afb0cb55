/*
 * Vetoes creating or updating a lifecycle when any phase lists an automatic deployment environment
 * the principal cannot deploy to. CanCreate and CanUpdate both pass a callback into the static
 * ValidateChanges, and the callback asks whether the principal has DeploymentCreate for a given
 * environment. ValidateChanges walks every phase's AutomaticDeploymentTargets and collects labels
 * for each denied environment. It returns one veto naming them, or Allow when none are denied.
 */
using System;
using System.Collections.Generic;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Shared.Util;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.LifecycleRestrictions
{
    [ApplicableSpacePermissions(Permission.DeploymentCreate, PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
    public class ProjectsWithAutoDeployRuleMustBeDeployableRestriction : SpaceDocumentRestriction<Model.Lifecycles.Lifecycle>
    {
        public override RestrictionResult CanCreate(Model.Lifecycles.Lifecycle model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return ValidateChanges(model, environmentId => CanDeployTo(principal, environmentId), queryExecutor);
        }

        public override RestrictionResult CanUpdate(Model.Lifecycles.Lifecycle model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return ValidateChanges(model, environmentId => CanDeployTo(principal, environmentId), queryExecutor);
        }

        /// <summary>
        /// Only the environment is fixed in this check; the project and tenant parts are set by
        /// ForAnyProject and ForAllTenants.
        /// </summary>
        AuthorizationResult CanDeployTo(ISpacePartitionPrincipal principal, DeploymentEnvironmentId environmentId)
        {
            return principal.When
                .Using(Permission.DeploymentCreate)
                .ForEnvironment(environmentId)
                .ForAnyProject()
                .ForAllTenants()
                .GetAuthorizationResult();
        }

        /// <summary>
        /// The method is public and static and takes the authorization check as a delegate, with
        /// only a read executor, so it can be called with any source of authorization results.
        /// </summary>
        public static RestrictionResult ValidateChanges(Model.Lifecycles.Lifecycle model,
            Func<DeploymentEnvironmentId, AuthorizationResult> canDeployTo,
            IReadQueryExecutor queryExecutor)
        {
            var unauthorizedEnvironments = new List<string>();

            foreach (var phase in model.Phases)
            {
                foreach (var environmentId in phase.AutomaticDeploymentTargets)
                {
                    // A phase with no automatic targets adds nothing, and a lifecycle with no
                    // phases always reaches Allow.
                    if (!canDeployTo(environmentId).IsAuthorized)
                    {
                        // The environment is loaded only for a denied id, to get a display name;
                        // if the load returns null, the raw id is used as the label instead.
                        var environment = queryExecutor.Load<StaticDeploymentEnvironment>(environmentId.Value);
                        unauthorizedEnvironments.Add(environment != null ? environment.Name : environmentId.Value);
                        unauthorizedEnvironments.Add(environmentId.Value);
                    }
                }
            }

            if (unauthorizedEnvironments.Any())
            {
                // ReadableJoin with "or" turns every collected label into one phrase, and the
                // message also names the missing DeploymentCreate permission.
                var reason = $"You do not have permission to configure automatic deployments to {unauthorizedEnvironments.ReadableJoin("or")}. " +
                             $"Please contact your Octopus administrator. Missing permission: {Permission.DeploymentCreate}.";

                // One veto covers all phases, so the caller sees every denied environment at once
                // rather than only the first.
                return RestrictionResult.Veto(reason);
            }

            return RestrictionResult.Allow();
        }
    }
}
