// The rest of the SpaceTaskCreateRestriction classes (partial): the machine access check their task checks call, written from those calls, the deployment target store they hold and the environment checks beside them.
using System.Collections.Generic;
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
        (bool, List<DeploymentEnvironmentId>) VerifyMachineAccess(ISpacePartitionPrincipal principal, ReferenceCollection machineIds, IOctopusQueryExecutor queryExecutor)
            => SpaceTaskCreateMachineAccess.Verify(principal, machineIds, deploymentTargetDocumentStore.WithQueryContext(queryExecutor.QueryContext));
    }

    public partial class SpaceTaskCreateRestriction<TServerTask>
    {
        (bool, List<DeploymentEnvironmentId>) VerifyMachineAccess(ISpacePartitionPrincipal principal, ReferenceCollection machineIds, IOctopusQueryExecutor queryExecutor)
            => SpaceTaskCreateMachineAccess.Verify(principal, machineIds, deploymentTargetDocumentStore.WithQueryContext(queryExecutor.QueryContext));
    }

    static class SpaceTaskCreateMachineAccess
    {
        /// <summary>
        /// Returns false with no environments when no machines are named (no check was made);
        /// otherwise true with the environments of the named deployment targets. A target passes
        /// when one of its environments grants EnvironmentView and one grants MachineEdit; an id
        /// that is no deployment target is taken as a worker and needs WorkerEdit. A failed check
        /// throws, as the environment checks beside it do.
        /// </summary>
        internal static (bool, List<DeploymentEnvironmentId>) Verify(ISpacePartitionPrincipal principal,
            ReferenceCollection machineIds,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargets)
        {
            var environmentIds = new List<DeploymentEnvironmentId>();
            if (!machineIds.Any())
            {
                return (false, environmentIds);
            }

            foreach (var id in machineIds)
            {
                var machine = deploymentTargets.GetOrNull(id);
                if (machine != null)
                {
                    environmentIds.AddRange(machine.EnvironmentIds);

                    if (!machine.EnvironmentIds.Any(e => principal.HasEnvironmentView(e)))
                    {
                        throw new UserDoesNotHaveAccessException(Permission.EnvironmentView, "You must have permission to view at least one of the environments that this machine belongs to.");
                    }

                    if (!machine.EnvironmentIds.Any(e => principal.HasMachineEdit(e)))
                    {
                        throw new UserDoesNotHaveAccessException(Permission.MachineEdit, "You must have permission to edit machines in at least one of the environments that this machine belongs to.");
                    }

                    continue;
                }

                if (!principal.HasWorkerEdit())
                {
                    throw new UserDoesNotHaveAccessException(Permission.WorkerEdit, "You must have permission to edit workers.");
                }
            }

            return (true, environmentIds);
        }
    }
}
