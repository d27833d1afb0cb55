/*
 * Authorizes KubernetesMonitor documents by reusing the deployment target rules of the machine
 * each monitor references. Document-type checks use MachineView and MachineDelete directly.
 * Per-document checks load the linked DeploymentTarget from the store with all permissions and ask
 * the DeploymentTarget access checker about it. Updates depend only on being the system runner,
 * and deletion still works when the target is missing.
 */
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Observability;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    //Use the KubernetesAgent deployment target permissions since it's how we should be authorizing
    //actions against Kubernetes Monitor agents
    [ApplicableSpacePermissions(Permission.MachineCreate, Permission.MachineDelete, Permission.MachineEdit, Permission.MachineView, PermissionScoping.Environments | PermissionScoping.Tenants)]
    public class KubernetesMonitorRestriction : SpaceDocumentRestriction<KubernetesMonitor>
    {
        /// <summary>
        /// Reads go through AsUserWithAllPermissions, so the target loads even when the principal
        /// could not see it; the access checker then decides.
        /// </summary>
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly IAccessChecker<DeploymentTarget> deploymentTargetAccessChecker;

        public KubernetesMonitorRestriction(IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IAccessChecker<DeploymentTarget> deploymentTargetAccessChecker)
        {
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.deploymentTargetAccessChecker = deploymentTargetAccessChecker;
        }

        public override RestrictionResult CanViewDocumentType(ISpacePartitionPrincipal principal)
        {
            return principal.HasPermission(Permission.MachineView);
        }

        public override RestrictionResult CanDeleteDocumentType(ISpacePartitionPrincipal principal)
        {
            return principal.HasPermission(Permission.MachineDelete);
        }

        public override RestrictionResult CanView(KubernetesMonitor model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Viewing a monitor depends only on the access checker's view result for its target;
            // no separate MachineView check is made here.
            var deploymentTarget = GetMachine(model.MachineId);
            return deploymentTargetAccessChecker.CanView(deploymentTarget);
        }

        public override RestrictionResult CanCreate(KubernetesMonitor model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var deploymentTarget = GetMachine(model.MachineId);
            // Creation needs MachineCreate and also update rights on the linked target, as judged
            // by the access checker.
            return principal.HasPermission(Permission.MachineCreate).And(deploymentTargetAccessChecker.CanUpdate(deploymentTarget));
        }

        public override RestrictionResult CanUpdate(KubernetesMonitor model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Updates depend solely on whether the principal is the system runner; no machine
            // permission is consulted.
            return principal.IsSystemRunner().ToRestrictionResult();
        }

        public override RestrictionResult CanDelete(KubernetesMonitor model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Unlike GetMachine, GetOrNull lets the target be missing. In that case MachineDelete
            // alone decides, so a monitor whose target is gone can still be deleted by holders of
            // MachineDelete.
            var deploymentTarget = deploymentTargetDocumentStore.AsUserWithAllPermissions().GetOrNull(model.MachineId.Value);

            return deploymentTarget == null
                ? principal.HasPermission(Permission.MachineDelete)
                : principal.HasPermission(Permission.MachineDelete).And(deploymentTargetAccessChecker.CanUpdate(deploymentTarget));
        }

        DeploymentTarget GetMachine(CalvaDor.MessageContracts.Features.Machines.MachineId machineId)
        {
            return deploymentTargetDocumentStore.AsUserWithAllPermissions("We need to load the deployment target to validate if the user has the correct permissions to interact with it.").Get(machineId.Value);
        }
    }
}
