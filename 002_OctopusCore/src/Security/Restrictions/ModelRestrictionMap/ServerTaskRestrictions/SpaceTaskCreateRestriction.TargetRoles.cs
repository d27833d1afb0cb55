using System.Linq;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions
{
    public partial class SpaceTaskCreateRestriction
    {
        /// <summary>
        /// Returns false when no target roles are named (no check was made); otherwise true, after
        /// every deployment target in one of the roles has been checked: one of its environments
        /// must grant EnvironmentView and one must grant MachineEdit. When environments are named,
        /// only the targets in those environments are checked. A failed check throws, as the
        /// machine and environment checks beside it do.
        /// </summary>
        bool VerifyTargetRoleAccess(ISpacePartitionPrincipal principal, ReferenceCollection targetRoles,
            ReferenceCollection<DeploymentEnvironmentId> environmentIds, IOctopusQueryExecutor queryExecutor)
            => VerifyTargetRoleAccess(deploymentTargetDocumentStore, principal, targetRoles, environmentIds, queryExecutor);

        /// <summary>The check itself, shared with the generic SpaceTaskCreateRestriction&lt;TServerTask&gt;.</summary>
        internal static bool VerifyTargetRoleAccess(IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            ISpacePartitionPrincipal principal, ReferenceCollection targetRoles,
            ReferenceCollection<DeploymentEnvironmentId> environmentIds, IOctopusQueryExecutor queryExecutor)
        {
            if (!targetRoles.Any()) return false;

            var targetsInRoles = deploymentTargetDocumentStore.WithQueryContext(queryExecutor.QueryContext)
                .Query()
                .ToList()
                .Where(m => m.AppliesToRoles(targetRoles))
                .Where(m => !environmentIds.Any() || m.EnvironmentIds.Any(environmentIds.Contains));

            foreach (var machine in targetsInRoles)
            {
                if (!machine.EnvironmentIds.Any(e => principal.HasEnvironmentView(e)))
                {
                    throw new UserDoesNotHaveAccessException(Permission.EnvironmentView, "You must have permission to view at least one of the environments for each of the machines in the target role.");
                }

                if (!machine.EnvironmentIds.Any(e => principal.HasMachineEdit(e)))
                {
                    throw new UserDoesNotHaveAccessException(Permission.MachineEdit, "You must have permission to edit all the machines in the target role.");
                }
            }

            return true;
        }
    }
}
